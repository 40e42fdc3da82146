using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selrivo.Core.Commom.InterCommunication
{
    /// <summary>
    /// Sessões conectadas a este servidor, verificação de GUI pronto e envio de mensagens
    /// ao servidor local.
    /// </summary>
    public interface IGuiStatusProvider
    {
        IReadOnlyCollection<string> Sessions { get; }
        /// <summary>
        /// The name is matched as spelled by implementers, so renaming it breaks them.
        /// </summary>
        bool ContainsSssion(string sessionIdentifier);
        Task<bool> HasGuiClientReady();
        Task SendToLocalServer(string sessionIdentifier, string option, object message);
    }
}
