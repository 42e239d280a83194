// Stand-in of the Dual2Watch app that the setup installs: the real app is not part of this
// repository. It only opens a window titled with the app's name and version.
using System.Windows.Forms;

static class Program
{
    static void Main() => Application.Run(new Form { Text = "Dual2Watch 2.4.0" });
}
