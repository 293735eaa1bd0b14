/*
 * Two-value enum for styling a link row; RowIsLink is zero, so it is the default.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlneRio.Foundation
{
    public enum LinkRowStyle
    {
        RowIsLink,
        LabelAndLink,
    }
}
