/*
 * Flag set: labels combine bitwise, and None, zero, means no label.
 */
namespace Alvario.Infrastructure.Uninstall;

using System;

[Flags]
public enum UninstallLabels
{
    None = 0,
    WindowsUpdates = 1,
    SmallLeftoversClean = 2
}
