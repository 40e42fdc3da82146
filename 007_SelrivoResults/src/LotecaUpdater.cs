/*
 * Fetches a Loteca contest and turns each match into a GameResult, with the team names, goals and
 * date. Each match is also written as a three-character mark, so the range's Numbers string lists
 * one mark per match in order. The prize tiers and the amount carried to the next contest are read
 * the same way as in the other updaters.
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
    public class LotecaUpdater : ILottoResultUpdater {
        /// <summary>
        /// Returns "9", the key of this lottery's config document.
        /// </summary>
        public override string LotteryId => 9.ToString();
        public override int JockersByBet => 0;
        public override LotteryDrawn GetLastResult() {
            return GetResult("");
        }
        public override LotteryDrawn GetResult(string id) {
            string urlCaixa = ResultsApiAddress + "/loteca";
            var contestNode = LoadJson(urlCaixa, id);
            if (contestNode == null) return null;
            LotteryDrawn lotteryDrawn = new LotteryDrawn();
            LotteryDrawnRange lotteryDrawnRange = new LotteryDrawnRange();
            lotteryDrawn.DrawnRange.Add(lotteryDrawnRange);
            JArray jsonBets = contestNode.Value<JArray>("listaResultadoEquipeEsportiva");
            var culture = CultureInfo.CreateSpecificCulture("pt-BR");
            var styles = DateTimeStyles.None;
            DateTime dateResult;
            string acc_results = "";
            // The callback adds to acc_results and to GameResults as it runs, so their order
            // matches the service's match list.
            jsonBets.ToList().ForEach(jobject => {
                var game = new GameResult();
                game.Player1 = jobject.Value<string>("nomeEquipeUm");
                game.Player2 = jobject.Value<string>("nomeEquipeDois");
                game.Player1_goals = jobject.Value<int>("nuGolEquipeUm");
                game.Player2_goals = jobject.Value<int>("nuGolEquipeDois");

                // A match date that does not parse becomes the DateTime.MinValue timestamp, as the
                // contest date does below.
                if (DateTime.TryParse(jobject.Value<string>("dtJogo"), culture, styles, out dateResult))
                    game.Date = LotteryDrawn.GetJavascriptTimeStamp(dateResult);
                else
                    game.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);

                // The trailing space after each mark is removed by the Trim below, so three
                // matches give "X00 0X0 00X".
                acc_results += ConvertGameToXResult(game) + " ";
                lotteryDrawnRange.GameResults.Add(game);
            });
            lotteryDrawnRange.Numbers = acc_results.Trim();


            if (DateTime.TryParse(contestNode.Value<string>("dataApuracao"), culture, styles, out dateResult))
                lotteryDrawn.Date = LotteryDrawn.GetJavascriptTimeStamp(dateResult);
            else
                lotteryDrawn.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);

            lotteryDrawn.Id = contestNode.Value<int>("numero");

            foreach (var node in contestNode.Value<JArray>("listaRateioPremio")) {
                LotteryDistribution distribution = new LotteryDistribution();
                // 15 - faixa maps the top tier, faixa 1, to 14 hits.
                distribution.Hits = 15 - node.Value<int>("faixa");

                distribution.Awards = node.Value<int>("numeroDeGanhadores");

                distribution.Money = node.Value<double>("valorPremio");

                distribution.Level = node.Value<int>("faixa");
                lotteryDrawnRange.Distribution.Add(distribution);
            }
            double number = 0;
            if (double.TryParse(contestNode.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                lotteryDrawnRange.AccumulatedMoney = number;

            return lotteryDrawn;
        }

        /// <summary>
        /// The mark's position shows the outcome: 2-1 gives "X00", 1-2 gives "00X", and any draw
        /// gives "0X0".
        /// </summary>
        private string ConvertGameToXResult(GameResult gameResult) {
            if (gameResult.Player1_goals > gameResult.Player2_goals)
                return "X00";
            if (gameResult.Player1_goals < gameResult.Player2_goals)
                return "00X";
            else
                return "0X0";
        }
    }
}
