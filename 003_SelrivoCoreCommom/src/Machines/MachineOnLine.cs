namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Declaração periódica da máquina à Web API (/machines/OnLineUpdate).
    /// </summary>
    public class MachineOnLine
    {
        public string Identifier { get; set; }
        public DateTime LastUpdate { get; set; }
        public ServerTiers Tier { get; set; }
        public string[] Operations { get; set; }
    }
}
