/*
 * Declares ImportReplace, an attribute with no members.
 */
using System;

namespace EFCore
{
	public class ImportReplace : Attribute
	{
	}
}
