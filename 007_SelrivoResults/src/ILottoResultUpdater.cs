/*
 * Base for the per-lottery updaters, with a factory that maps a LottoTypes value to its subclass.
 * Each subclass builds its URL from ResultsApiAddress and calls LoadJson, which fetches over HTTP
 * through LoadFromCaixa and parses the JSON. It also converts bets between a text line and a byte
 * array. Both conversions depend on per-lottery config that LoadJockerDictionaryAsync reads from
 * the database: the jocker name maps and the allowed counts of numbers per bet. That config is
 * cached in instance fields, so one instance reads it only once. Because _separator is changed by
 * the parsing methods, one instance should not parse on several threads at once.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Core.DatabaseInterfaces;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selrivo.Results {
    public abstract class ILottoResultUpdater {
        /*
		 *  1	Mega Sena
            2	Lotofácil
            3	Quina
            4	Dia de Sorte
            5	Timemania
            6	Lotomania
            7	Dupla Sena
            8	Super Sete
            9	Loteca
            10	Milionária
		*/

        public enum LottoTypes : int {
            Megasena = 1,
            Lotofacil = 2,
            Quina = 3,
            DiaDeSorte = 4,
            Timemania = 5,
            Lotomania = 6,
            Duplasena = 7,
            Supersete = 8,
            Loteca = 9,
            Milionaria = 10
        }
        /// <summary>
        /// Starts at ' ' for each line and changes to ';' when the line splits into fewer than 3 parts.
        /// </summary>
        private char _separator = ' ';
        /// <summary>
        /// _jockerDic maps a stored key to its display name. _jockerDicInverse maps upper-case
        /// names, accent-free forms and aliases back to that key. Both are null until
        /// LoadJockerDictionaryAsync runs.
        /// </summary>
        protected Dictionary<string, string> _jockerDic, _jockerDicInverse;
        private List<int> _numbersByBet;
        /// <summary>
        /// Bounds from the config's NumbersByBet list; ConvertStringToBytes rejects any count
        /// outside them.
        /// </summary>
        private int _numbersByBetMin, _numbersByBetMax;
        /// <summary>
        /// Returns null for any value without a case here, including numbers outside 1 to 10 cast
        /// to LottoTypes.
        /// </summary>
        public static ILottoResultUpdater Create(LottoTypes lotteryId) {
            if (lotteryId == LottoTypes.Megasena)
                return new MegasenaUpdater();
            if (lotteryId == LottoTypes.Lotofacil) {
                return new LotofacilUpdater();
            }
            if (lotteryId == LottoTypes.Quina) {
                return new QuinaUpdater();
            }
            if (lotteryId == LottoTypes.DiaDeSorte) {
                return new DiaDeSorteUpdater();
            }
            if (lotteryId == LottoTypes.Timemania) {
                return new TimemaniaUpdater();
            }
            if (lotteryId == LottoTypes.Lotomania) {
                return new LotomaniaUpdater();
            }
            if (lotteryId == LottoTypes.Duplasena) {
                return new DuplasenaUpdater();
            }
            if (lotteryId == LottoTypes.Supersete) {
                return new SuperseteUpdater();
            }
            if (lotteryId == LottoTypes.Loteca) {
                return new LotecaUpdater();
            }
            if (lotteryId == LottoTypes.Milionaria) {
                return new MilionariaUpdater();
            }
            return null;
        }

        public const string DefaultResultsApiAddress = "https://servicebus2.caixa.gov.br/portaldeloterias/api";
        // Cada consulta desiste em 10 s, para que uma passada por todas as loterias fique bem abaixo dos 5 min do monitor.
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Endereço base do serviço de resultados (RenviTiaConfig:ResultsApiAddress); cada atualizador
        /// acrescenta o nome da sua loteria.
        /// </summary>
        public static string ResultsApiAddress {
            get {
                var address = SingletonPattern<LanlaRiaConfig>.Instance?.Settings?.ResultsApiAddress;
                // A blank or missing setting falls back to the default. Trailing slashes are
                // trimmed because subclasses append "/name", so "base/" would otherwise become
                // "base//name".
                return string.IsNullOrWhiteSpace(address) ? DefaultResultsApiAddress : address.TrimEnd('/');
            }
        }

        public abstract string LotteryId { get; }
        public abstract int JockersByBet { get; }
        public abstract LotteryDrawn GetLastResult();
        /// <summary>
        /// An empty id stands for the latest contest; subclasses return null when the service gives
        /// no content.
        /// </summary>
        public abstract LotteryDrawn GetResult(string id);

        internal string LoadFromCaixa(string url) {
            // A new client is built per call with the 10 s timeout, so a stalled request cannot
            // hold up the whole run.
            var client = new RestClient(new RestClientOptions(url) { Timeout = RequestTimeout });
            var request = new RestRequest(url, Method.Get);
            request.AddHeader("Accept", "application/json, text/plain, */*");
            request.AddHeader("Accept-Language", "en-US,en;q=0.5");
            request.AddHeader("Accept-Encoding", "gzip, deflate, br");
            request.AddHeader("Origin", "https://loterias.caixa.gov.br");
            request.AddHeader("Connection", "keep-alive");
            request.AddHeader("Referer", "https://loterias.caixa.gov.br/");
            request.AddHeader("Sec-Fetch-Dest", "empty");
            request.AddHeader("Sec-Fetch-Mode", "cors");
            request.AddHeader("Sec-Fetch-Site", "same-site");
            // Runs the async call on the thread pool and blocks for its Result, so the caller
            // stays synchronous.
            var response = Task.Run(async () => await client.ExecuteAsync(request)).Result;

            // Any failed or timed-out response becomes null, which LoadJson and the updaters treat
            // as "no contest".
            if (!response.IsSuccessful) {
                return null;
            }
            return response.Content;
        }
        public int LastResultId { get; set; }
        /// <summary>
        /// Writes the first numbersByBet bytes as two-digit numbers separated by spaces, then
        /// appends each jocker's display name. For example, bytes {3, 15, 7} with 2 numbers and 1
        /// jocker give "03 15 " followed by the name stored under key "7".
        /// </summary>
        public string ConvertBytesToString(byte[] bytes, int numbersByBet, int jockersByBet) {
            string ln = "";
            for (int x = 0; x < numbersByBet; x++) {
                if (x > 0) ln += " ";
                ln += bytes[x].ToString("D2");
            }
            if (jockersByBet > 0) {
                if (_jockerDic == null)
                    LoadJockerDictionaryAsync().Wait();
                for (int x = numbersByBet; x < numbersByBet + jockersByBet; x++) {
                    // The byte's decimal text is the dictionary key; a key missing from the config
                    // throws KeyNotFoundException.
                    ln += " " + _jockerDic[bytes[x].ToString()];
                }
            }
            return ln;
        }
        protected async Task LoadJockerDictionaryAsync() {
            // Reads the document config-lotteries/<LotteryId>, so every subclass gets its own
            // jocker list and bet sizes.
            var doc = Core.Commom.SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document("config-lotteries/" + LotteryId);
            var document = await doc.GetSnapshotAsync();
            var data = document.ToDictionary();
            object[] jockerList = data["JockerList"] != null ? data["JockerList"] as object[] : new object[0];
            _jockerDic = new Dictionary<string, string>();
            _jockerDicInverse = new Dictionary<string, string>();
            if (jockerList != null) {
                // Only entries that have a "name" are used. An entry that throws while being read
                // is skipped by the empty catch, and the loop moves on to the next entry.
                foreach (Dictionary<string, object> item in jockerList) {
                    try {
                        if (item.ContainsKey("name")) {
                            _jockerDic[item["key"].ToString()] = item["name"].ToString();
                            _jockerDicInverse[item["name"].ToString().ToUpper()] = item["key"].ToString();
                            // Accented names are also stored without accents, so a result sent
                            // with or without accents maps to the same key.
                            string withOutAccent = StringUtil.RemoveAccents(item["name"].ToString().ToUpper());
                            if (item["name"].ToString().ToUpper() != withOutAccent)
                                _jockerDicInverse[withOutAccent] = item["key"].ToString();

                            if (item["values"] != null) {
                                ((object[])item["values"]).ToList().ForEach(x => {
                                    // Each alias in "values" is stored upper-cased, along with its
                                    // accent-free form, pointing at the same key as the main name.
                                    _jockerDicInverse[x.ToString().ToUpper()] = item["key"].ToString();
                                    withOutAccent = StringUtil.RemoveAccents(x.ToString().ToUpper());
                                    if (x.ToString().ToUpper() != withOutAccent)
                                        _jockerDicInverse[withOutAccent] = item["key"].ToString();
                                });
                            }
                        }
                    }
                    catch (Exception) {

                    }
                }
            }

            var numbersByBets = data["NumbersByBet"] as object[];
            _numbersByBet = new List<int>();
            // Min starts high and max starts at 0 so the first value sets both. With an empty list
            // they stay 1000 and 0, and every count then fails the range checks.
            _numbersByBetMin = 1000;
            _numbersByBetMax = 0;
            foreach (var numbersByBet in numbersByBets) {
                var number = Convert.ToInt32(((Dictionary<string, object>)numbersByBet)["value"].ToString());
                _numbersByBet.Add(number);
                if (number < _numbersByBetMin)
                    _numbersByBetMin = number;
                if (number > _numbersByBetMax)
                    _numbersByBetMax = number;
            }
        }

        /// <summary>
        /// Counts the extra tokens after the numbers. For example, "1) 05 12 33 07" with 3 numbers
        /// drops the label, splits into 4 parts and returns 1.
        /// </summary>
        public int GetJokersByBet(string ln, int numbersByBet) {
            if (ln.Trim() == "") return 0;
            int pos = 0;
            // Drops a leading label up to and including ")".
            if ((pos = ln.IndexOf(')')) > 0)
                ln = ln.Substring(pos + 1);
            ln = ln.Replace('\t', ' ');
            _separator = ' ';
            // Space is tried first; when that yields fewer than 3 parts, the line is split on ';'
            // instead.
            string[] elems = ln.Trim().Split(_separator);
            if (elems.Length < 3) {
                _separator = ';';
                elems = ln.Trim().Split(_separator);
            }
            return elems.Length - numbersByBet;
        }

        /// <summary>
        /// With an id, fetches that contest only. Without one, fetches the latest contest and then
        /// tries the next number. That contest is returned if the service already has it, otherwise
        /// the latest one is.
        /// </summary>
        public JObject LoadJson(string url, string id) {          
            string apiUrl = "/";
            // Convert.ToInt32 normalises the id, so "0042" is requested as "42"; non-numeric text
            // throws FormatException.
            if (!string.IsNullOrEmpty(id))
                apiUrl += Convert.ToInt32(id).ToString();
            var content = LoadFromCaixa(url + apiUrl);
            if (string.IsNullOrEmpty(content)) return null;
            var contestNode = JObject.Parse(content);
            if (!string.IsNullOrEmpty(id))
                return contestNode;

            // get from this id the next one
            var lastId = contestNode.Value<int>("numero");
            var nextId = lastId + 1;
            content = LoadFromCaixa(url + "/" + nextId.ToString());
            // get the last result
            if (string.IsNullOrEmpty(content)) return contestNode;
            return JObject.Parse(content);
        }

        /// <summary>
        /// Parses a bet line into bytes: the numbers first, then the jocker keys. Counts are
        /// adjusted to fit the config: missing numbers or jockers are filled with the first
        /// configured values not yet used, and extra ones are cut off. Returns null for an empty
        /// line, or when the number count falls outside the configured bounds.
        /// </summary>
        public byte[] ConvertStringToBytes(LotteryNumbersConfig lotteryNumbersConfig, string ln, int numbersByBet, int jockersByBet) {
            if (ln.Trim() == "") return null;
            int pos = 0;
            if ((pos = ln.IndexOf(')')) > 0)
                ln = ln.Substring(pos + 1);
            ln = ln.Replace('\t', ' ');
            // Check contain Zero or not, if Contain Zero Starts with 0, so it needs to convert for the name of number
            int lastNumIndex = lotteryNumbersConfig.Numbers.Count - 1;
            bool hasMap = false;
            // hasMap is set when the last configured number has a description and that number's
            // value, as text, differs from the first entry's description; only then are tokens
            // translated through the config.
            if (!string.IsNullOrEmpty(lotteryNumbersConfig.Numbers[lastNumIndex].description) &&
                 (lotteryNumbersConfig.Numbers[lastNumIndex].value.ToString()) !=
                 lotteryNumbersConfig.Numbers[0].description) {
                hasMap = true;
            }
            // Loading here also fills the min and max bounds that the next check uses.
            if (_jockerDic == null)
                LoadJockerDictionaryAsync().Wait();

            // A count of 0 means "infer it from the line", so it is range-checked later, after
            // inference.
            if (numbersByBet > 0) {
                if (numbersByBet < _numbersByBetMin || numbersByBet > _numbersByBetMax)
                    return null;
            }

            // The caller can ask for more jockers than the lottery's own count, but not fewer.
            if (jockersByBet < JockersByBet)
                jockersByBet = JockersByBet;

            _separator = ' ';
            string[] elems = ln.Trim().Split(_separator);

            string[] numbers = new string[0]; string[] jockers = new string[0];
            if (elems.Length < 3) {
                _separator = ';';
                elems = ln.Trim().Split(_separator);
            }
            // A line with 3 or fewer parts leaves numbers and jockers empty, so the padding below
            // builds the whole bet from the config.
            if (elems.Length > 3) {
                if (numbersByBet == 0) {
                    // Tokens left after the jockers are reserved become the numbers, so 8 tokens
                    // with 1 jocker give 7 numbers.
                    numbersByBet = elems.Length - jockersByBet;
                    jockersByBet = JockersByBet;
                }
                numbers = elems.Take(numbersByBet).ToArray();
                jockers = elems.Skip(numbersByBet).ToArray();
            }
            if (hasMap) {
                numbers = numbers.Select(x => {
                    // A token matches a description by exact text or by integer value, so "5" also
                    // matches "05". Unmatched tokens become the first configured value, and
                    // int.Parse throws on non-numeric text.
                    var found = lotteryNumbersConfig.Numbers.FirstOrDefault(a => a.description == x || int.Parse(a.description) == int.Parse(x));
                    if (found != null)
                        return found.value.ToString();
                    else
                        return lotteryNumbersConfig.Numbers[0].value.ToString();
                }).ToArray();

                if (lotteryNumbersConfig.Jockers != null) {
                    jockers = jockers.Select(y => {
                        // Jockers match an alias in lower case or the name compared
                        // case-insensitively; unmatched ones become the first configured jocker
                        // key.
                        var found = lotteryNumbersConfig.Jockers.FirstOrDefault(a => a.values.Contains(y.ToLower()) || (a.name ?? "").ToLower() == y.ToLower());
                        if (found != null)
                            return found.key.ToString();
                        else
                            return lotteryNumbersConfig.Jockers[0].key.ToString();
                    }).ToArray();
                }
            }


            if (numbers.Length < numbersByBet) {
                List<string> auxList = numbers.ToList();
                // The bound is read from the unchanged numbers array, so exactly the missing count
                // is added. For example, 6 required with 4 parsed adds 2 values.
                for (int x = 0; x < (numbersByBet - numbers.Length); x++) {
                    var firstNotContained = lotteryNumbersConfig.Numbers.First(x => !auxList.Contains(x.value.ToString())).value;
                    auxList.Add(firstNotContained.ToString()); //try not duplicate
                }
                numbers = auxList.ToArray();
            }
            else if (numbers.Length > numbersByBet) {
                numbers = numbers.Take(numbersByBet).ToArray();
            }

            // Jockers are padded and trimmed the same way as numbers, taking keys from the
            // config's jocker list.
            if (jockers.Length < jockersByBet) {
                List<string> auxList = jockers.ToList();
                for (int x = 0; x < (jockersByBet - jockers.Length); x++) {
                    var firstNotContained = lotteryNumbersConfig.Jockers.First(x => !auxList.Contains(x.key.ToString())).key;
                    auxList.Add(firstNotContained.ToString()); //trying not duplicate
                }
                jockers = auxList.ToArray();
            }
            else if (jockers.Length > jockersByBet) {
                jockers = jockers.Take(jockersByBet).ToArray();
            }

            var ret = new List<byte>();

            // Checked again because numbersByBet may have been inferred from the line above.
            if (numbersByBet < _numbersByBetMin || numbersByBet > _numbersByBetMax) return null;
            if (jockersByBet < JockersByBet) return null;
            for (int x = 0; x < numbersByBet; x++) {
                ret.Add((byte)Convert.ToInt16(numbers[x]));
            }

            // Jocker bytes are appended only when the config has a jocker list, otherwise the
            // array holds just the numbers.
            if (lotteryNumbersConfig.Jockers != null)
                for (int x = 0; x < jockersByBet; x++) {
                    ret.Add((byte)Convert.ToInt16(jockers[x]));
                }

            return ret.ToArray();
        }
    }
}
