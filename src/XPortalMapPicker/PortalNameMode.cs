/*
 * Two choices whose Description attributes hold readable labels for each value.
 */
using System.ComponentModel;

namespace XPortalMapPicker
{
  internal enum PortalNameMode
  {
    [Description("Always")]
    Always,
    [Description("Only under the mouse")]
    OnHover
  }
}
