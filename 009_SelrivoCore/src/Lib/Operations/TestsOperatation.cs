/*
 * Holds an Execute that returns at once without doing anything.
 */
namespace Selrivo.Core.Lib.Operations;

public class TestsOperatation
{
	public void Execute()
	{
    }
}
