// Stand-in for the HTML converter COM server (HTMLConverterXClass). The converter is a renderer
// that is not rebuilt here: Convert reports that no converter is installed.
using System;

namespace HTMLConverter
{
    public class HTMLConverterXClass
    {
        public void Convert(string theSource, string theDestination, string theSwitches)
        {
            throw new NotSupportedException("No HTML converter is installed; " + theSource + " was not converted.");
        }
    }
}
