/*
 * Immutable record of one display's index, name, bounds and primary flag.
 */
using System;
using System.Web;

namespace PelroTec.InputHelper
{
    internal sealed record MonitorDto(
    int Index,
    string Name,
    int X, int Y,
    int Width, int Height,
    bool Primary
    );
}
