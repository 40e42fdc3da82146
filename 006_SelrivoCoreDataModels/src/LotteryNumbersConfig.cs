/*
 * In-memory configuration listing the named numbers and the jockers, each jocker with a key, a
 * name and string values.
 */
using System.Collections.Generic;

namespace Selrivo.Core.DataModels
{
    public class SelrivoNumber
    {
        public int value;
        public string name;
        public string description;
    }

    public class SelrivoJocker
    {
        public int key;
        public string name;
        /// <summary>
        /// Starts as an empty array, so it is not null unless something assigns null.
        /// </summary>
        public string[] values = new string[0];
    }

    public class LotteryNumbersConfig
    {
        public LotteryNumbersConfig()
        {
            Numbers = new List<SelrivoNumber>();
            Jockers = new List<SelrivoJocker>();
        }

        public List<SelrivoNumber> Numbers { get; set; }
        public List<SelrivoJocker> Jockers { get; set; }
    }
}
