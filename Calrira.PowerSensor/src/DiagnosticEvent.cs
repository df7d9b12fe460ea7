/*
 * Wraps one logged item with the local time it was created and an optional label; ContentClass
 * reports the runtime type name of the content.
 */
using System;

namespace Calrira.PowerSensor
{
    public class DiagnosticEvent
    {
        public DateTime DateTime { get; set; }
        public string Label { get; set; }
        public string ContentClass => Content.GetType().Name;
        public object Content { get; set; }

        public DiagnosticEvent(object content, string label = "")
        {
            DateTime = DateTime.Now;
            Content = content;
            Label = label;
        }
    }
}
