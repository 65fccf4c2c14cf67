/*
 * Builds a MEF catalog from this assembly plus every *.dll found under ".", composes a container
 * from it, and has the container create the exported MainWindow, which is then shown.
 */
using System.Windows;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

namespace VirtualMidiCable
{
	public partial class App : System.Windows.Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			AggregateCatalog catalog = new AggregateCatalog();

			catalog.Catalogs.Add(new AssemblyCatalog(typeof(App).Assembly));
			catalog.Catalogs.Add(new DirectoryCatalog(@".", @"*.dll"));

			// コンテナをcatalogを使って初期化し、合成を実行
			var container = new CompositionContainer(catalog);

			MainWindow window = container.GetExportedValue<MainWindow>();
			window.Show();
		}	
	}
}
