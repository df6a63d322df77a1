using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvenMoreMaps
{
    // Minimal JSON writer for the scene dumps: every call returns the writer, so a dump reads as
    // one chain, and the commas are placed here rather than by the caller.
    public sealed class Json
    {
        readonly StringBuilder sb = new StringBuilder();
        // One flag per open object or array: whether it holds an item yet, so the next one knows
        // it needs a comma.
        readonly Stack<bool> filled = new Stack<bool>();
        // A value right after its key takes no comma.
        bool afterKey;

        void Next()
        {
            if (afterKey) { afterKey = false; return; }
            if (filled.Count == 0) return;
            if (filled.Pop()) sb.Append(',');
            filled.Push(true);
        }

        Json Raw(string text) { Next(); sb.Append(text); return this; }

        public Json BeginObj() { Next(); sb.Append('{'); filled.Push(false); return this; }
        public Json EndObj() { filled.Pop(); sb.Append('}'); return this; }
        public Json BeginArr() { Next(); sb.Append('['); filled.Push(false); return this; }
        public Json EndArr() { filled.Pop(); sb.Append(']'); return this; }

        public Json Key(string key) { Next(); Quote(key); sb.Append(':'); afterKey = true; return this; }

        public Json Prop(string key, string value) { return Key(key).Val(value); }
        public Json Prop(string key, long value) { return Key(key).Val(value); }
        public Json Prop(string key, float value) { return Key(key).Val(value); }
        public Json Prop(string key, bool value) { return Key(key).Val(value); }

        public Json Val(string value)
        {
            if (value == null) return Raw("null");
            Next();
            Quote(value);
            return this;
        }
        public Json Val(long value) { return Raw(value.ToString(CultureInfo.InvariantCulture)); }
        // JSON has no NaN or infinity, so a non-finite float is written as null.
        public Json Val(float value)
        {
            return Raw(float.IsNaN(value) || float.IsInfinity(value) ? "null" : value.ToString("R", CultureInfo.InvariantCulture));
        }
        public Json Val(bool value) { return Raw(value ? "true" : "false"); }

        // A 2D point as [x, y].
        public Json Vec(float x, float y) { return BeginArr().Val(x).Val(y).EndArr(); }

        void Quote(string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public override string ToString() { return sb.ToString(); }
    }
}
