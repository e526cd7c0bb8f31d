// Hands out the art embedded from src/Resources, in place of a designer-made Resources class.
// The art itself is missing: each file there is a blank placeholder.
using System.Drawing;
using System.IO;

namespace LAUNjER.WPF.Properties
{
    internal class Resources
    {
        internal static Icon j_500
        {
            get { return new Icon(Load("j_500.ico")); }
        }

        internal static Icon j_500_orange
        {
            get { return new Icon(Load("j_500_orange.ico")); }
        }

        internal static Bitmap error_64
        {
            get { return new Bitmap(Load("error_64.png")); }
        }

        internal static Bitmap appDrevo_64
        {
            get { return new Bitmap(Load("appDrevo_64.png")); }
        }

        private static Stream Load(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("LAUNjER.WPF.Resources." + name);
        }
    }
}
