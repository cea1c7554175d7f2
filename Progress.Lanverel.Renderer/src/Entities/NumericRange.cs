/*
 * Holds optional integer Min and Max bounds; either may be null.
 */
using System;

namespace Progress.Lanverel.Renderer.Entities
{
    public class NumericRange
    {
        public Nullable<Int32> Min { get; set; }
        
        public Nullable<Int32> Max { get; set; }
    }
}
