using UnityEngine;

namespace EvenMoreMaps
{
    /// A custom map travels in the author id of the current snapshot: the
    /// marker followed by the map's id.
    public static class MapSession
    {
        public const string Marker = "EvenMoreMaps:";

        /// A custom map on its way to the stage, before the snapshot marks it.
        public static CustomMap Pending;

        static GameState State { get { return GameState.instance; } }

        public static CustomMap Current
        {
            get
            {
                var state = State;
                // The marker is read from the snapshot every time, so Current follows whatever
                // snapshot the game holds and stays null for stock levels.
                var id = state?.currentSnapshotInfo.authorPlatformID;
                if (id == null || !id.StartsWith(Marker)) return null;
                // A marked id whose map is no longer registered gives null.
                return MapRegistry.Get(id.Substring(Marker.Length));
            }
        }

        /// The map a piece of code has to treat this level as: the one loading,
        /// or failing that the one it is in.
        public static CustomMap Active { get { return Pending ?? Current; } }

        /// Back to the stock stages.
        public static void Clear()
        {
            Pending = null;
            var state = State;
            // Only an author id carrying the marker is wiped, so a real author id on a stock
            // snapshot stays as it is.
            if (state != null && state.currentSnapshotInfo.authorPlatformID != null
                && state.currentSnapshotInfo.authorPlatformID.StartsWith(Marker))
                state.currentSnapshotInfo.authorPlatformID = null;
        }
    }
}
