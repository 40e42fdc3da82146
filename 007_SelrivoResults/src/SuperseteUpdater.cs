using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one supersete draw into a single-range LotteryDrawn, encoding each column's digit
    /// together with its column number.
    /// </summary>
    public class SuperseteUpdater : ILottoResultUpdater
    {

        // ID da supersete
        public override string LotteryId { get { return "8"; } }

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
            string url = ResultsApiAddress + "/supersete";
            JObject item = LoadJson(url, id);// Dynamic API             

            //Some item from JSON
            if (item == null)
            {
                return null;
            }

            LotteryDrawn draw = new LotteryDrawn();
            draw.Id = item.Value<int>("numero");

            LotteryDrawnRange range = new LotteryDrawnRange();
            draw.DrawnRange.Add(range);

            var apiNumbers = item.Value<JArray>("listaDezenas");
            int count = 1;
            // Each digit is combined with its 1-based column as digit*10+column, so digit 3 in
            // column 2 becomes "32" and 0 in column 1 becomes "01"; count advances once per
            // element in order.
            range.Numbers = apiNumbers.Select(x => (int.Parse(x.ToString()) * 10 + count++).ToString("d2")).Aggregate((x, y) => x + " " + y);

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

            //Distribution
            foreach (var distribution in item.Value<JArray>("listaRateioPremio"))
            {
                LotteryDistribution ld = new LotteryDistribution();
                // Tier 1 maps to all 7 matching columns and tier 5 to 3.
                ld.Hits = 8 - distribution.Value<int>("faixa");
                ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                ld.Money = distribution.Value<double>("valorPremio");
                ld.Level = distribution.Value<int>("faixa");
                range.Distribution.Add(ld);
            }

            //Dinheiro Acumulado
            double outVal;
            // If the jackpot text does not parse, AccumulatedMoney keeps its default.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }
    }
}
