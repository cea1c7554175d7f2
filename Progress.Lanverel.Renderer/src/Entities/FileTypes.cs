/*
 * Plain holder for a file type string and an accompanying Other string.
 */
using System;

namespace Progress.Lanverel.Renderer.Entities
{
    public class FileTypes
    {
        public String Type { get; set; }

        public String Other { get; set; }
    }
}
