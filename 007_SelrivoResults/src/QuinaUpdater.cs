using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one quina draw into a single-range LotteryDrawn; returns null when the service yields
    /// no item.
    /// </summary>
    public class QuinaUpdater : ILottoResultUpdater
    {

        // ID da quina
        public override string LotteryId { get { return "3"; } }

        public override int JockersByBet
        {
            get { return 0; }
        }

        // Funcao que retorna o ultimo resultado disponivel. 
        public override LotteryDrawn GetLastResult()
        {
            return GetResult("");
        }

        //Funcao que retorna o resultado informado pelo Id.
        //Se id vazio retorna o ultimo concurso disponivel
        public override LotteryDrawn GetResult(string id)
        {
            //Recuperando o JSON do Servidor da caixa
            //Se o ID estar vazio carrega o ultimo resultado direto do api
            string url = ResultsApiAddress + "/quina";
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
            // Each value is parsed and formatted with two digits so the string form is uniform,
            // e.g. "7" becomes "07".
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
                draw.Date = LotteryDrawn.GetJavascriptTimeStamp(DateTime.MinValue);
            }

            draw.Id = item.Value<int>("numero");

            //Distribution
            foreach (var distribution in item.Value<JArray>("listaRateioPremio"))
            {
                LotteryDistribution ld = new LotteryDistribution();
                // Tier 1 is 5 hits and tier 4 is 2 hits.
                ld.Hits = 6 - distribution.Value<int>("faixa");
                ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                ld.Money = distribution.Value<double>("valorPremio");
                ld.Level = distribution.Value<int>("faixa");
                range.Distribution.Add(ld);
            }

            //Dinheiro Acumulado
            double outVal;
            // The jackpot is parsed from text in the invariant culture; on failure it stays at its
            // default.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }

    }
}
