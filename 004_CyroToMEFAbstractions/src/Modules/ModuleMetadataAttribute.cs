/*
 * Attaches a read-only name/value pair to a class; several may be applied to one class.
 */
using System;

namespace CyroTo.MEF.Abstractions.Modules
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleMetadataAttribute : Attribute
	{
		public ModuleMetadataAttribute(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public object Value { get; }
	}
}
