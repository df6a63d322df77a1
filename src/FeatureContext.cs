using System.Collections.Generic;
using UnityEngine;

namespace EvenMoreMaps
{
    public sealed class FeatureContext
    {
        public StageData Data;
        public Transform Root, Colliders;

        // The file the current feature's settings came from: stage.json or fx.json. Set by
        // Features.BuildAll before each feature is built.
        public Dictionary<string, object> Source;

        Transform fx;
        /// <summary>
        /// The Fx object is only created the first time a feature asks for it, so a level without
        /// effects gets no empty Fx child.
        /// </summary>
        public Transform Fx { get { if (fx == null) { fx = new GameObject("Fx").transform; fx.SetParent(Root, false); } return fx; } }
        public bool HasFx { get { return fx != null; } }

        // Filled by VesselsFeature; each vessel's bubbles run locally on every client.
        public readonly List<Bubbles> Vessels = new List<Bubbles>();
    }
}
