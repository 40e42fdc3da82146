/*
 * Definition of one lottery as data: identity and display fields, draw counts, and grid and filter
 * column counts. It also holds per-bet count options with their costs, group and bet type options,
 * the number and jocker catalogs, award settings, manual entries and license. Scalar members are
 * nullable, so missing values stay null; Soccer holds SoccerParams.
 */
using Selrivo.Core.Commom.Bets;
using System.Collections.Generic;
using System.ComponentModel;

namespace Selrivo.Core.Commom.Models
{
    public class LotteryModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Order is a string, so sorting on it is textual: "10" comes before "9".
        /// </summary>
        public string Order { get; set; }
        public string ProductImage { get; set; }
        public string JockerName { get; set; }
        public string JockersName { get; set; }
        public string DefaultCardModelId { get; set; }
        public string Kind { get; set; }
        public SoccerParams Soccer { get; set; }
        public bool? Active { get; set; }
        public bool? HasLicense { get; set; }
        public int? AmountDrawn { get; set; }
        public int? JockerAmountDrawn { get; set; }
        public int? GridNumbersColumns { get; set; }
        public int? GridNumbersRows { get; set; }   
        public int? FilterNumbersColumns { get; set; }
        public int? JockersFilterNumbersColumns { get; set; } 
        public int? JockersFrequencyStatistics { get; set; }
        public int? GridJockersColumns { get; set; }
        public int? GridJockersRows { get; set; }
        public int? IdealNumbersByGroup { get; set; }
        public int? MaxSelectNumbers { get; set; }
        /// <summary>
        /// Each entry pairs a count with its cost, e.g. Value 6 with Cost 5.00.
        /// </summary>
        public List<NumbersByBetOption> NumbersByBet { get; set; }
        public List<NumbersByBetOption> JockersByBet { get; set; }
        public List<int> GroupOptions { get; set; }
        public List<int> BetTypes { get; set; }
        public List<int> JockersBetTypes { get; set; }
        public List<int> JockersGroupOptions { get; set; }
        public List<int> FrequencyStatistics { get; set; }
        public List<SelrivoNumber> NumberList { get; set; }        
        public List<SelrivoNumber> HeaderColsList { get; set; }
        public List<SelrivoNumber> JockersHeaderColsList { get; set; }
        public List<Jocker> JockerList { get; set; }
        public List<AwardParam> AwardParams { get; set; }
        /// <summary>
        /// Award levels appear both here and nested inside each AwardParam; the two lists are
        /// independent.
        /// </summary>
        public List<AwardLevelParam> AwardLevelParams { get; set; }
        public List<ManualParam> ManualParams { get; set; }       
        public LanlaRiaLicense License { get; set; }

    }
}
