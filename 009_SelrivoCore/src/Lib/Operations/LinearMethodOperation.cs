/*
 * Exposes the linear first-fit cover method as a runnable method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class LinearMethodOperation : BaseMethodOperation
{
    public LinearMethodOperation() : base(new GodNumber.CPlusPlus.LinearMethod())
    {
    }
}
