/*
 * Shell subclass whose constructor only loads its XAML-defined content.
 */
namespace CuentasClaras
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
