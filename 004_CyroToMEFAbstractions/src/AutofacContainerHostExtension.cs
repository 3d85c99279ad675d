/*
 * Passes the host's Register a callback that loads DLLs from a Products folder under the base
 * directory and composes them with System.Composition to get an IPluginIndex. The callback then
 * registers that index and, for each plugin, its module view and view-model types plus the
 * plugin's own registrations. Failures are logged, not thrown.
 */
using Autofac;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CyroTo.DependencyInjection;

namespace CyroTo.MEF.Abstractions
{
    public static class AutofacContainerHostExtension
	{
		public static AutofacContainerHost UsePlugInLib(this AutofacContainerHost autofacContainerHost)
		{
			autofacContainerHost.Register((ContainerBuilder containerBuilder) => {
				var path = Path.Combine(AppContext.BaseDirectory, "Products");
				try
				{
					if (!Directory.Exists(path)) Directory.CreateDirectory(path);
					// The scan includes subfolders. The loaded files are joined with the
					// already-loaded assemblies, names starting with an AssemblyFilters prefix are
					// dropped, and Distinct removes assemblies that appear in both sets.
					var assemblies =
						Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories)
						.Select(i => Assembly.LoadFrom(i))
						.Concat(AppDomain.CurrentDomain.GetAssemblies())
						.Where(a => !AutofacContainerHost.AssemblyFilters.Any(f => a.GetName().Name.StartsWith(f)))
						.Distinct().ToList();
					using (var container = new System.Composition.Hosting.ContainerConfiguration()
						.WithAssemblies(assemblies)
						.CreateContainer())
					{
						var pluginIndex = container.GetExport<IPluginIndex>();
						containerBuilder.RegisterInstance(pluginIndex).As<IPluginIndex>();
						foreach (var i in pluginIndex.Plugins)
						{
							// A failure in one plugin is logged, and the loop moves on to the next
							// plugin.
							try
							{
								i.Value.LoadApplicationResources();

								foreach (var j in i.Value.GetModules())
								{
									containerBuilder.RegisterType(j.Value.Item1.ViewType);
									containerBuilder.RegisterType(j.Value.Item1.ViewModelType);
								}

								i.Value.RegisterTypes(containerBuilder);
							}
							catch (Exception ex)
							{
								autofacContainerHost.Logger.Error(ex, ex.Message);
							}
						}
					}
				}
				catch (Exception ex)
				{
					autofacContainerHost.Logger.Error(ex, "load plugins failed!");
				}
			});
			return autofacContainerHost;
		}
	}
}
