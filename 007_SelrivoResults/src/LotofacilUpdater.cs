using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one draw from the lotofacil results service into a single-range LotteryDrawn; any
    /// failure while reading fields is swallowed and null is returned.
    /// </summary>
    public class LotofacilUpdater : ILottoResultUpdater
    {

        // ID da lotofacil
        public override string LotteryId { get { return "2"; } }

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
            LotteryDrawn draw = new LotteryDrawn();
            LotteryDrawnRange range = new LotteryDrawnRange();
            draw.DrawnRange.Add(range);

            // Unlike the other updaters, errors past this point do not propagate: the caller gets
            // null, as when nothing was fetched, never a partly filled draw.
            try
            {
                //Recuperando o JSON do Servidor da caixa
                //Se o ID estar vazio carrega o ultimo resultado direto do api
                string url = ResultsApiAddress + "/lotofacil";
                JObject item = LoadJson(url, id);// Dynamic API             

                //Some item from JSON
                if (item == null)
                {
                    return null;
                }

                draw.Id = item.Value<int>("numero");
                var apiNumbers = item.Value<JArray>("listaDezenas");
                // Each number is reparsed and padded to two digits, so "5" becomes "05"; Aggregate
                // throws on an empty list, and the catch below then returns null.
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

                //Distribution
                foreach (var distribution in item.Value<JArray>("listaRateioPremio"))
                {
                    LotteryDistribution ld = new LotteryDistribution();
                    // Level counts down from the top tier, so faixa 1 gives 15 hits and faixa 5
                    // gives 11.
                    ld.Hits = 16 - distribution.Value<int>("faixa");
                    ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                    ld.Money = distribution.Value<double>("valorPremio");
                    ld.Level = distribution.Value<int>("faixa");
                    range.Distribution.Add(ld);
                }

                // The carried-over amount is truncated to a whole number here, dropping centavos,
                // unlike the other updaters which keep the double.
                range.AccumulatedMoney = Convert.ToInt64(item.Value<double>("valorAcumuladoProximoConcurso"));
            }
            catch
            {
                return null;
            }

            return draw;
        }
    }
}
