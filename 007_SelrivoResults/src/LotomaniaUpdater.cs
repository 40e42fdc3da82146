using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one lotomania draw into a single-range LotteryDrawn; a null JSON item yields null and
    /// parse errors propagate to the caller.
    /// </summary>
    public class LotomaniaUpdater : ILottoResultUpdater
    {

        // ID da lotomania
        public override string LotteryId { get { return "6"; } }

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
            string url = ResultsApiAddress + "/lotomania";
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
            // The modulo folds 100 into 00 so every number fits two digits, for example 100
            // becomes "00" and 7 becomes "07".
            range.Numbers = apiNumbers.Select(x => (int.Parse(x.ToString()) % 100).ToString("d2")).Aggregate((x, y) => x + " " + y);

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
                // Tier 7 is handled apart because the Hits formula would give 14; that tier is
                // stored with zero hits instead.
                if (distribution.Value<int>("faixa") != 7)
                {
                    LotteryDistribution ld = new LotteryDistribution();
                    // For tiers 1 to 6 this gives 20 down to 15 hits, e.g. faixa 1 is 20 hits.
                    ld.Hits = 21 - distribution.Value<int>("faixa");
                    ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                    ld.Money = distribution.Value<double>("valorPremio");
                    ld.Level = distribution.Value<int>("faixa");
                    range.Distribution.Add(ld);
                }
                else
                {
                    LotteryDistribution ld = new LotteryDistribution();
                    ld.Hits = 0;
                    ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                    ld.Money = distribution.Value<double>("valorPremio");
                    ld.Level = distribution.Value<int>("faixa");
                    range.Distribution.Add(ld);
                }
            }

            //Dinheiro Acumulado
            double outVal;
            // The jackpot is read as a string and parsed in the invariant culture; if parsing
            // fails AccumulatedMoney keeps its default.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }
    }
}
