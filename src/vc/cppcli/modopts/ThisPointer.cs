/*
 * Declares an empty internal class with only a parameterless constructor and no state.
 */
namespace vc.cppcli.modopts
{
	internal class ThisPointer
	{
		public ThisPointer()
		{
		}
	}
}
