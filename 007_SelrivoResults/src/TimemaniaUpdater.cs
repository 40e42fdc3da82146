using Newtonsoft.Json.Linq;
using System.Globalization;
using Selrivo.Core.DataModels;
using System.Text.RegularExpressions;

namespace Selrivo.Results
{
    /// <summary>
    /// Maps one timemania draw, including the drawn team, into a single-range LotteryDrawn.
    /// </summary>
    public class TimemaniaUpdater : ILottoResultUpdater
    {

        // ID da timemania
        public override string LotteryId { get { return "5"; } }

        public override int JockersByBet
        {
            // One team symbol belongs to each bet.
            get { return 1; }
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
            string url = ResultsApiAddress + "/timemania";
            JObject item = LoadJson(url, id);// Dynamic API             

            //Some item from JSON
            if (item == null)
            {
                return null;
            }

            LotteryDrawn draw = new LotteryDrawn();
            LotteryDrawnRange range = new LotteryDrawnRange();
            draw.DrawnRange.Add(range);

            //Numbers
            var apiNumbers = item.Value<JArray>("listaDezenas");
            range.Numbers = apiNumbers.Select(x => int.Parse(x.ToString()).ToString("d2")).Aggregate((x, y) => x + " " + y);

            //Time do Coração
            if (_jockerDicInverse == null)
                LoadJockerDictionaryAsync().Wait();

            //Fixes on problems in team names
            string timeCoracao = item.Value<string>("nomeTimeCoracaoMesSorte").Trim().ToUpper();
            // Whitespace before a slash is removed so names like "X  /RJ" match dictionary keys
            // written as "X/RJ"; names are also trimmed and uppercased first.
            timeCoracao = Regex.Replace(timeCoracao, @"\s+\/", "/");
            range.JockersText = timeCoracao;       

            if (_jockerDicInverse.ContainsKey(timeCoracao))
            {
                range.Jockers = _jockerDicInverse[timeCoracao];
            }
            else
            {
                // An unknown team name falls back to the first dictionary entry, while JockersText
                // still shows the name the service sent.
                range.Jockers = _jockerDicInverse.Values.First();        
            }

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
                // Tier 1 maps to 7 hits and tier 5 to 3.
                ld.Hits = 8 - distribution.Value<int>("faixa");
                ld.Awards = distribution.Value<int>("numeroDeGanhadores");
                ld.Money = distribution.Value<double>("valorPremio");
                ld.Level = distribution.Value<int>("faixa");
                range.Distribution.Add(ld);
            }

            //Dinheiro Acumulado
            double outVal;
            // The jackpot stays at its default when the text cannot be parsed in the invariant
            // culture.
            if (double.TryParse(item.Value<string>("valorAcumuladoProximoConcurso"), NumberStyles.Float, CultureInfo.InvariantCulture, out outVal))
            {
                range.AccumulatedMoney = outVal;
            }

            return draw;
        }
    }
}
