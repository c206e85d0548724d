/*
 * Serialized data holder pairing a key with a map of image names to strings.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class ComposerImages
    {
        /* json object */
        public string key { get; set; }
        /* json object */
        public Dictionary<string, string> images { get; set; }

        public ComposerImages()
        {
        }
    }
}
