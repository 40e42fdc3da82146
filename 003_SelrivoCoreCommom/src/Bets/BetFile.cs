/*
 * Reads one page of fixed-length bet records from a bet file. The first byte selects the layout: a
 * leading 'x' means the newer layout, whose header also stores a jocker count per bet, and
 * anything else means the older layout with no jockers. The method reads the numbers-per-bet count
 * from the header, seeks straight to the first record of the requested page and decodes each byte
 * as one value. Any exception yields an empty list.
 */
using System.Collections.Generic;
using System.IO;
using Selrivo.Core.Commom.Models;

namespace Selrivo.Core.Commom.Bets
{
    /// <summary>
    /// Leitura paginada de apostas de um arquivo de apostas (formato antigo ou novo, com coringas).
    /// </summary>
    public class BetFile
    {
        /// <summary>
        /// pageIndex, pageLen and skip are all counted in records, not bytes; skip moves the start
        /// forward by that many whole records before paging begins.
        /// </summary>
        public static IList<BetItem> GetBetItemsFromFile(int pageIndex, int pageLen, int skip, string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    int numbersByBetPosition = BetsConstants.OLD_NUMBERS_BY_BET_POSITION;
                    int headerLen = BetsConstants.OLD_HEADER_LEN;
                    int jockersByBet = 0;

                    // o formato novo começa com 'x' e traz a quantidade de coringas por aposta
                    stream.Seek(0, SeekOrigin.Begin);
                    // Without the marker, the defaults above stay in place, so older files are
                    // read with the old header length and zero jockers per bet.
                    if (stream.ReadByte() == 'x')
                    {
                        numbersByBetPosition = BetsConstants.NUMBERS_BY_BET_POSITION;
                        headerLen = BetsConstants.HEADER_LEN;
                        stream.Seek(BetsConstants.JOCKERS_BY_BET_POSITION, SeekOrigin.Begin);
                        jockersByBet = stream.ReadByte();
                    }

                    stream.Seek(numbersByBetPosition, SeekOrigin.Begin);
                    long fileLength = stream.Length;
                    int numbersByBet = stream.ReadByte();
                    int betLen = numbersByBet + jockersByBet;

                    var items = new List<BetItem>();
                    // Worked example: skip 2, pageIndex 1, pageLen 10 and betLen 6 give 2*6 +
                    // 1*10*6 = 72 bytes past the header.
                    int start = skip * betLen + pageIndex * pageLen * betLen + headerLen;
                    stream.Seek(start, SeekOrigin.Begin);

                    // The page ends after pageLen records or when the next record would start at
                    // or beyond the end of the file, so the last page can be shorter.
                    for (int i = 0; i < pageLen && start + i * betLen < fileLength; i++)
                    {
                        var item = new BetItem
                        {
                            bet = new int[numbersByBet],
                            jockers = new int[jockersByBet]
                        };

                        for (int n = 0; n < numbersByBet; n++)
                            item.bet[n] = stream.ReadByte();

                        for (int j = 0; j < jockersByBet; j++)
                            item.jockers[j] = stream.ReadByte();

                        items.Add(item);
                    }

                    return items;
                }
            }
            catch
            {
                // An empty list therefore means either an error or a page beyond the end of the
                // data.
                return new List<BetItem>();
            }
        }
    }
}
