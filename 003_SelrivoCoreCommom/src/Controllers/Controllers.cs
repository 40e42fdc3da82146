namespace Selrivo.Core.Commom.Controllers
{
}
