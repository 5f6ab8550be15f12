// Stand-in for the XamCalendar control's runtime assembly, which is not in this repository, and for the WPF
// FrameworkElement that the control derives from: only what the design assembly and its designer example use.
using System;

namespace System.Windows
{
    /// <summary>
    /// Empty in this stub, unlike WPF's FrameworkElement.
    /// </summary>
    public class FrameworkElement
    {
    }
}

namespace Infragistics.Controls.Editors
{
    public class XamCalendar : System.Windows.FrameworkElement
    {
        public DateTime? SelectedDate { get; set; }
        public DateTime DisplayDate { get; set; }
    }
}
