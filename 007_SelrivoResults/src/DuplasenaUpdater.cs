/*
 * Fetches a Dupla Sena contest and maps it into a LotteryDrawn with two ranges, one for each draw.
 * The service sends a single listaRateioPremio array, which is walked twice. Tiers 1 to 4 go to
 * the first range and tiers 5 and up go to the second, each with its own formula for hits. The
 * amount for the next contest lands on the second range only, because newRangeHolder points at
 * that range by the time it is set.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Core.DatabaseInterfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace Selrivo.Results {
    public class DuplasenaUpdater : ILottoResultUpdater {
        public override string LotteryId => "7";
        public override int JockersByBet => 0;
        public override LotteryDrawn GetLastResult() {
            return GetResult("");
        }
        public override LotteryDrawn GetResult(string id) {
            string urlCaixa = ResultsApiAddress + "/duplasena";

            JObject contestNode = LoadJson(urlCaixa, id);
            if (contestNode == null) return null;
            LotteryDrawn newHolder = new LotteryDrawn();
            CultureInfo provider = CultureInfo.CreateSpecificCulture("pt-BR");
            DateTimeStyles styles = DateTimeStyles.None;
            if (DateTime.TryParse(contestNode.Value<string>("dataApuracao"), provider, styles, out DateTime dateResult))
                newHolder.Date = LotteryDrawn.GetJavascriptTimeStamp(dateResult);
            else
                newHolder.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);

            newHolder.Id = contestNode.Value<int>("numero");

            // Index tells the two draws apart: 1 for the first draw, 2 for the second.
            LotteryDrawnRange newRangeHolder = new LotteryDrawnRange { Index = 1 };
            newHolder.DrawnRange.Add(newRangeHolder);
            JArray jsonBets = contestNode.Value<JArray>("listaDezenas");
            newRangeHolder.Numbers = jsonBets.Select(x => {
                return int.Parse(x.ToString()).ToString("d2");
            }).Aggregate((x, y) => x + " " + y);


            foreach (var node in contestNode.Value<JArray>("listaRateioPremio")) {
                // Only faixa 1 to 4 belong to the first draw; 7 - faixa turns 1 into 6 hits and 4
                // into 3 hits.
                if (node.Value<int>("faixa") < 5) {
                    LotteryDistribution distribution = new LotteryDistribution();
                    distribution.Hits = 7 - node.Value<int>("faixa");

                    distribution.Awards = node.Value<int>("numeroDeGanhadores");
                    distribution.Money = node.Value<double>("valorPremio");
                    distribution.Level = node.Value<int>("faixa");
                    newRangeHolder.Distribution.Add(distribution);
                }
            }
            newRangeHolder = new LotteryDrawnRange { Index = 2 };
            newHolder.DrawnRange.Add(newRangeHolder);
            // The second draw's numbers come from their own array but get the same two-digit,
            // space-joined format as the first draw.
            jsonBets = contestNode.Value<JArray>("listaDezenasSegundoSorteio");
            newRangeHolder.Numbers = jsonBets.Select(x => {
                return int.Parse(x.ToString()).ToString("d2");
            }).Aggregate((x, y) => x + " " + y);


            foreach (var node in contestNode.Value<JArray>("listaRateioPremio")) {
                if (node.Value<int>("faixa") >= 5) {
                    LotteryDistribution distribution = new LotteryDistribution();
                    // For faixa 5 upward, 11 - faixa puts both draws on the same hit scale: 5
                    // becomes 6 hits and 8 becomes 3 hits.
                    distribution.Hits = 11 - node.Value<int>("faixa");

                    distribution.Awards = node.Value<int>("numeroDeGanhadores");
                    distribution.Money = node.Value<double>("valorPremio");
                    distribution.Level = node.Value<int>("faixa");
                    newRangeHolder.Distribution.Add(distribution);
                }
            }
            double number = 0;
            if (double.TryParse(contestNode.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                newRangeHolder.AccumulatedMoney = number;

            return newHolder;
        }
    }
}
