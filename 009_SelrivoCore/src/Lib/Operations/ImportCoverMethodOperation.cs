/*
 * Exposes the customer cover importer as a runnable method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class ImportCoverMethodOperation : BaseMethodOperation
{
    public ImportCoverMethodOperation() : base(new GodNumber.CPlusPlus.ImporterCustomerMethod())
    {
    }
}
