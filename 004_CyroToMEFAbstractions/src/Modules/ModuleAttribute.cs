/*
 * Marks a class as a module with an id, sort order, name, enabled flag (default true), mode
 * (default All), and the view and view-model types that plugin loading registers.
 */
using System;
using System.Collections.Generic;

namespace CyroTo.MEF.Abstractions.Modules
{
    [AttributeUsage(AttributeTargets.Class)]
	public class ModuleAttribute : Attribute
	{
		public int Id { get; set; }

		public int Sort { get; set; }

		public string Name { get; set; }

		public bool Enable { get; set; } = true;

		public ModuleMode Mode { get; set; } = ModuleMode.All;

		public Type ViewType { get; set; }

		public Type ViewModelType { get; set; }

		public IDictionary<string, object> ExtensionProperties { get; set; }
	}
}
