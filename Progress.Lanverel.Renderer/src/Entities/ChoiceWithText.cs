/*
 * Holds an integer choice value together with an accompanying text value.
 */
using System;
namespace Progress.Lanverel.Renderer.Entities
{
    public class ChoiceWithText
    {
        public Int32 ChoiceValue { get; set; }

        public String TextValue { get; set; }
    }
}
