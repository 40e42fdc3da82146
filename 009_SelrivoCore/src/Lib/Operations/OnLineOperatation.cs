using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database.WebDbCast;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Pulso da máquina no cadastro: declara tier e operações (MachineOnLine), aplica a configuração
/// recebida e os papéis desta máquina. Chamado a cada 3 s; envia no máximo uma vez por minuto.
/// </summary>
public class OnLineOperatation
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private DateTime _next = DateTime.MinValue;

    public void Execute()
    {
        if (DateTime.Now < _next) return;
        _next = DateTime.Now.Add(Interval);

        var declaration = new MachineOnLine
        {
            Identifier = MachineIdentifier.GetMachineId(),
            LastUpdate = DateTime.Now,
            Tier = ServerConfigurationStore.EffectiveTier,
            Operations = ServerConfigurationStore.EffectiveOperations
        };
        var fromServer = SingletonPattern<WebApiConnection>.Instance.OnLineUpdate(declaration).GetAwaiter().GetResult();
        if (fromServer == null) return;

        ServerConfigurationStore.Apply(fromServer);
        ApplyRoles(fromServer);
        SelrivoDebugger.Instance.Log(-10, $"OnLine: tier {fromServer.Tier}, operacoes: {string.Join(", ", fromServer.Operations ?? Array.Empty<string>())}");
    }

    /// <summary>Papéis da máquina (servidor primário, operações de dono único) vindos da configuração.</summary>
    public static void ApplyRoles(ServerConfiguration configuration)
    {
        if (configuration == null) return;
        MachineRoles.IsPrimaryServer = configuration.IsPrimaryServer;
        MachineRoles.OwnedOperations = configuration.OwnedOperations;
    }
}
