using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EFCore
{
	/// <summary>
	/// Attribute that indicates that a class property is also updated with the value of another property
	/// Example of use:
	/// 
	/// [Category("Node Size")]
	/// [LocalizedDescription(typeof(Resources), "ACurXSize")]
	/// [Calculated2Ways("AbsoluteCursorX2")]
	/// [GridSearchAble]
	/// public double AbsoluteCursorX { get; set; }
	/// 
	/// When setting the value of AbsoluteCursorX, the setter of AbsoluteCursorX2 will also be triggered
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class Calculated2WaysAttribute : Attribute
	{
		/// <summary>
		/// Name of the sibling property whose setter is also triggered when the marked property is
		/// set; it must exist in the same class.
		/// </summary>
		public Calculated2WaysAttribute(string aProperty)
		{
			PropertyName = aProperty;
		}

		/// <summary>
		/// Name of the property that has to be triggered by another property in the same class
		/// </summary>
		public string PropertyName { get; private set; }
	}
}
