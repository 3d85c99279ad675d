/*
 * Empty abstract base; its protected constructor permits only derived instances.
 */
namespace CyroTo.MEF.Abstractions.Modules
{
    public abstract class ModuleDefinition
	{
		protected ModuleDefinition() { }
	}
}
