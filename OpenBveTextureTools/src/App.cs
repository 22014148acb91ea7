namespace OpenBveTextureTools;

public partial class App : System.Windows.Application {
}
