/*
 * Property-change arguments that EFList's ItemChanged handler ignores.
 */
namespace EFCore
{
	using System.ComponentModel;

	public class SkipItemChanged : PropertyChangedEventArgs
	{
		public SkipItemChanged(string propertyName)
			: base(propertyName)
		{
		}
	}


}
