namespace Welsavio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// One instance shared by the whole app; IPConfiguration opens it for each save and closes
        /// it afterwards.
        /// </summary>
        public static Serial serial = new Serial();
    }
}
