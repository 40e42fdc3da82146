/*
 * Plain holder pairing a read-only integer with a settable group string, plus a separate settable
 * sub-bet group.
 */
namespace Selrivo.Core.DataModels
{
    public class CoverNumber
    {
        private int _value;
        private string _group;

        /// <summary>
        /// The value is fixed here; only the two group strings can change later.
        /// </summary>
        public CoverNumber(int value, string group)
        {
            _value = value;
            _group = group;
        }

        public int Value
        {
            get { return _value; }
        }

        public string Group
        {
            get { return _group; }
            set { _group = value; }
        }

        public string SubBetGroup { get; set; }
    }
}
