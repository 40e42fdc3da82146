/*
 * Fetches one Dia de Sorte contest from the results service through LoadJson and maps it into a
 * LotteryDrawn with a single range. That range holds the drawn numbers, the extra drawn name
 * translated to a stored key, the prize tiers and the amount carried to the next contest. An empty
 * id makes LoadJson pick the newest contest. The inverse name dictionary is loaded on first use,
 * so the first call also reads this lottery's config document.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Core.DatabaseInterfaces;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Globalization;
using System.Linq;

namespace Selrivo.Results {
    public class DiaDeSorteUpdater : ILottoResultUpdater {
        public override string LotteryId => "4";
        public override int JockersByBet => 1;
        public override LotteryDrawn GetLastResult() {
            return GetResult("");
        }

        public override LotteryDrawn GetResult(string id) {
            string urlCaixa = ResultsApiAddress + "/diadesorte";
            JObject contestNode = LoadJson(urlCaixa, id);
            if (contestNode == null) return null;
            LotteryDrawn newHolder = new LotteryDrawn();
            LotteryDrawnRange newRangeHolder = new LotteryDrawnRange();
            newHolder.DrawnRange.Add(newRangeHolder);
            JArray jsonBets = contestNode.Value<JArray>("listaDezenas");
            // Each drawn value is parsed and padded to two digits, then joined by single spaces,
            // so 5 and 12 become "05 12"; an empty list makes Aggregate throw.
            newRangeHolder.Numbers = jsonBets.Select(x => {
                return int.Parse(x.ToString()).ToString("d2");
            }).Aggregate((x, y) => x + " " + y);
            if (_jockerDicInverse == null)
                LoadJockerDictionaryAsync().Wait();
            string jockerText = contestNode.Value<string>("nomeTimeCoracaoMesSorte").Trim().ToUpper();
            newRangeHolder.JockersText = jockerText;
            // The name is looked up after Trim and ToUpper, the same case the inverse dictionary
            // keys are stored in. A name not found is still kept in JockersText, but Jockers gets
            // the first value the dictionary enumerates.
            if (_jockerDicInverse.ContainsKey(jockerText))
                newRangeHolder.Jockers = _jockerDicInverse[jockerText];
            else {
                newRangeHolder.Jockers = _jockerDicInverse.Values.First();
            }
            CultureInfo provider = CultureInfo.CreateSpecificCulture("pt-BR");
            DateTimeStyles styles = DateTimeStyles.None;
            // A date that does not parse is stored as the timestamp of DateTime.MinValue instead
            // of failing the whole contest.
            if (DateTime.TryParse(contestNode.Value<string>("dataApuracao"), provider, styles, out DateTime dateResult))
                newHolder.Date = LotteryDrawn.GetJavascriptTimeStamp(dateResult);
            else
                newHolder.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);

            newHolder.Id = contestNode.Value<int>("numero");
            double number = 0;
            foreach (var node in contestNode.Value<JArray>("listaRateioPremio")) {
                LotteryDistribution distribution = new LotteryDistribution();
                // Tiers count down from the top prize: faixa 1 gives 7 hits and faixa 4 gives 4
                // hits.
                distribution.Hits = 8 - node.Value<int>("faixa");
                distribution.Awards = node.Value<int>("numeroDeGanhadores");
                distribution.Money = node.Value<double>("valorPremio");
                distribution.Level = node.Value<int>("faixa");
                newRangeHolder.Distribution.Add(distribution);
            }
            // The amount is parsed in the invariant culture (the service sends a JSON number); if it
            // fails, AccumulatedMoney keeps its default.
            if (double.TryParse(contestNode.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                newRangeHolder.AccumulatedMoney = number;

            return newHolder;
        }
    }
}
