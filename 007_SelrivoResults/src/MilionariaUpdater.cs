/*
 * Turns one draw from the results service's maismilionaria endpoint into a LotteryDrawn holding a
 * single range. GetLastResult passes an empty id, so GetResult asks LoadJson for the newest draw,
 * and a null from LoadJson becomes a null result. The range gets the padded numbers, the
 * trevosSorteados values as both Jockers and JockersText, the prize tiers and the jackpot. Nothing
 * here catches exceptions, so a malformed field propagates to the caller.
 */
using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    public class MilionariaUpdater : ILottoResultUpdater
    {

        // ID da milionaria
        public override string LotteryId { get { return "10"; } }

        public override int JockersByBet
        {
            // Two here, where the other updaters give 0 or 1.
            get { return 2; }
        }

        // Funcao que retorna o ultimo resultado disponivel. 
        public override LotteryDrawn GetLastResult()
        {
            return GetResult("");
        }

        // Funcao que retorna o resultado informado pelo Id.
        // Se id vazio retorna o ultimo concurso disponivel
        public override LotteryDrawn GetResult(string id)
        {
            //Recuperando o JSON do Servidor da caixa
            //Se o ID estar vazio carrega o ultimo resultado direto do api
            string url = ResultsApiAddress + "/maismilionaria";
            JObject item = LoadJson(url, id);// Dynamic API             

            //Some item from JSON
            if (item == null)
            {
                return null;
            }

            LotteryDrawn draw = new LotteryDrawn();
            LotteryDrawnRange range = null;
            range = new LotteryDrawnRange();
            draw.DrawnRange.Add(range);

            var apiNumbers = item.Value<JArray>("listaDezenas");
            // Each value is reparsed and padded, so ["4","17"] becomes "04 17"; an empty list
            // makes Aggregate throw.
            range.Numbers = apiNumbers.Select(x => int.Parse(x.ToString()).ToString("d2")).Aggregate((x, y) => x + " " + y);

            var apiJockers = item.Value<JArray>("trevosSorteados");
            // Unlike the numbers these are not padded, so "02" becomes "2".
            range.Jockers = apiJockers.Select(x => int.Parse(x.ToString()).ToString()).Aggregate((x, y) => x + " " + y);
            range.JockersText = range.Jockers;

            //Date
            var culture = CultureInfo.CreateSpecificCulture("pt-BR");
            var styles = DateTimeStyles.None;
            DateTime outputDate;
            if (DateTime.TryParse(item.Value<string>("dataApuracao"), culture, styles, out outputDate))
            {
                draw.Date = LotteryDrawn.GetJavascriptTimeStamp(outputDate);
            }
            else
            {
                // An unparseable date is stored as the timestamp of DateTime.MinValue rather than
                // failing.
                draw.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);
            }

            draw.Id = item.Value<int>("numero");

            //Distribution
            foreach (var distribution in item.Value<JArray>("listaRateioPremio"))
            {
                // Hits is never set for these tiers; only Level carries the faixa value.
                LotteryDistribution ld = new LotteryDistribution();
                ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                ld.Money = distribution.Value<double>("valorPremio");
                ld.Level = distribution.Value<int>("faixa");
                range.Distribution.Add(ld);
            }

            //Dinheiro Acumulado
            double outVal;
            // On a parse failure AccumulatedMoney keeps its default.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }

    }
}
