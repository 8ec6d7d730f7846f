/*
 * Index-addressed static lists of floats and of strings. Each element can be read as a float, an
 * int or a string. The float list converts directly. The string list parses, and reports false
 * when parsing fails. Serialize processes the base data before the element list, so reads and
 * writes must keep that order.
 */
namespace Lib.Engine.GameData
{
    public sealed class ContextStaticFloatList : ContextStaticTypedList<float>
    {
        public ContextStaticFloatList() {}
        public ContextStaticFloatList(string n, string prefix = "", int indexStart = 0) : base(n, prefix, indexStart) { }
        public ContextStaticFloatList(int initialSize, string n, string prefix = "", int indexStart = 0) : base(initialSize, n, prefix, indexStart) { }

        protected override bool TryGetKeyAsFloat(int idx, out float value)
        {
            value = mData[idx];
            return true;
        }

        protected override bool TryGetKeyAsInt(int idx, out int value)
        {
            // Truncates toward zero: 4.8 becomes 4.
            value = (int)mData[idx];
            return true;
        }

        protected override bool TryGetKeyAsString(int idx, out string value)
        {
            // Uses current-culture formatting.
            value = mData[idx].ToString();
            return true;
        }

        public override void Serialize(Lib.Core.Data.ISerializer serializer)
        {
            base.Serialize(serializer);
            mData = serializer.SerializeBasicList<float>(mData);
        }
    }

    public sealed class ContextStaticStringList : ContextStaticTypedList<string>
    {
        public ContextStaticStringList() {}
        public ContextStaticStringList(string n, string prefix = "", int indexStart = 0) : base(n, prefix, indexStart) { }
        public ContextStaticStringList(int initialSize, string n, string prefix = "", int indexStart = 0) : base(initialSize, n, prefix, indexStart) { }

        protected override bool TryGetKeyAsFloat(int idx, out float value)
        {
            // A false return leaves value at 0.
            return float.TryParse(mData[idx], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        protected override bool TryGetKeyAsInt(int idx, out int value)
        {
            // Accepts only integer text, so "3.5" fails here instead of truncating to 3.
            return int.TryParse(mData[idx], out value);
        }

        protected override bool TryGetKeyAsString(int idx, out string value)
        {
            value = mData[idx];
            return true;
        }

        public override void Serialize(Lib.Core.Data.ISerializer serializer)
        {
            base.Serialize(serializer);
            // The list returned by the serializer replaces mData, which is how a read fills this
            // list.
            mData = serializer.SerializeBasicList<string>(mData);
        }
    }

}
