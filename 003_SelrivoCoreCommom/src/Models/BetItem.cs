/*
 * One bet: integer picks, soccer picks as strings, and jocker picks.
 */
namespace Selrivo.Core.Commom.Models
{
    public class BetItem
    {
        public int[] bet { get; set; }
        public string[] soccerBet { get; set; }
        public int[] jockers { get; set; }
    }
}
