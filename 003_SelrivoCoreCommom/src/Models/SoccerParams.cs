/*
 * Soccer settings with defaults: 14 games, columns "1", "X" and "2", at most 864 bets per card, a
 * double required, and a bet price of 2.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models;

public class SoccerParams
{
    public int GamesCount { get; set; } = 14;
    public List<string> ColumnLabels { get; set; } = new() { "1", "X", "2" };
    public int MaxBetsPerCard { get; set; } = 864;
    public bool RequireDouble { get; set; } = true;
    public decimal BetPrice { get; set; } = 2m;
}
