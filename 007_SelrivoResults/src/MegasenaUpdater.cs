using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one megasena draw into a single-range LotteryDrawn; returns null when no JSON item is
    /// loaded, and other errors propagate.
    /// </summary>
    public class MegasenaUpdater : ILottoResultUpdater
    {

        // ID da megasena
        public override string LotteryId { get { return "1"; } }

        public override int JockersByBet
        {
            get { return 0; }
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
            string url = ResultsApiAddress + "/megasena";
            JObject item = LoadJson(url, id);// Dynamic API             

            //Some item from JSON
            if (item == null)
            {
                return null;
            }

            LotteryDrawn draw = new LotteryDrawn();
            LotteryDrawnRange range = new LotteryDrawnRange();
            draw.DrawnRange.Add(range);

            var apiNumbers = item.Value<JArray>("listaDezenas");
            // Numbers become a space-separated list of two-digit values, e.g. [4, 23] gives "04
            // 23"; an empty list makes Aggregate throw.
            range.Numbers = apiNumbers.Select(x => int.Parse(x.ToString()).ToString("d2")).Aggregate((x, y) => x + " " + y);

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
                // An unparseable date falls back to the timestamp of DateTime.MinValue rather than
                // leaving Date unset.
                draw.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);
            }

            draw.Id = item.Value<int>("numero");

            //Distribution
            foreach (var distribution in item.Value<JArray>("listaRateioPremio"))
            {
                LotteryDistribution ld = new LotteryDistribution();
                // Tier 1 maps to 6 hits, tier 2 to 5 and tier 3 to 4.
                ld.Hits = 7 - distribution.Value<int>("faixa");
                ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                ld.Money = distribution.Value<double>("valorPremio");
                ld.Level = distribution.Value<int>("faixa");
                range.Distribution.Add(ld);
            }

            //Dinheiro Acumulado
            double outVal;
            // Parsing uses the invariant culture, the form a JSON number takes as text.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }

    }
}
