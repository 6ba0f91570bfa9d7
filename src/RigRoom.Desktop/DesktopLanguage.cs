/*
 * Lists the twelve desktop interface languages, each pinned to a fixed integer from 0 to 11.
 */
using System.Windows.Forms;

namespace RigRoom.Desktop;

internal enum DesktopLanguage
{
    Korean = 0,
    English = 1,
    Chinese = 2,
    Japanese = 3,
    Spanish = 4,
    French = 5,
    German = 6,
    Portuguese = 7,
    Russian = 8,
    Indonesian = 9,
    Vietnamese = 10,
    Thai = 11
}
