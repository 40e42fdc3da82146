/*
 * Data for a bet: ids, name, date, K/M/T values, tasks and their state, card model, parameters,
 * filter, jocker and number choices, and owning lottery, user and machine. Most value members are
 * nullable, so absent fields stay null.
 */
using Selrivo.Core.Commom.Bets;
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models {
    public class BetModel {
        public string solutionFileName { get; set; }
        public long? solutionCount { get; set; }
        public string id { get; set; }
        public string Name { get; set; }
        public long? BetDate { get; set; }
        public int? K { get; set; }
        public int? M { get; set; }
        public int? T { get; set; }
        public List<LotteryTask> Tasks { get; set; }
        public BetTaskTypes? currentTaskType { get; set; }
        public BetSituations? situation { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string cardModelId { get; set; } = "";
        public List<BetParameter> parameters { get; set; }
        public string currentTaskId { get; set; }
        public bool? filterOn { get; set; }
        /// <summary>
        /// The defaults -1, 2 and 1 apply only on construction; assigning null later still clears
        /// them.
        /// </summary>
        public int? betsByCard { get; set; } = -1;
        public int? betType { get; set; } = 2;
        public int? numbersByGroup { get; set; } = 1;
        public string choosenJockers { get; set; }
        public int? jockerOption { get; set; }
        public int? jockerAmountDrawn { get; set; }        
        public List<CoverNumber> choosenNumbers { get; set; }
        public int? jockersK { get; set; }       
        public bool? useDefaultFilters { get; set; }
        public string lotteryId { get; set; }
        public string userId { get; set; }
        public string MachineId { get; set; }
    }
}
