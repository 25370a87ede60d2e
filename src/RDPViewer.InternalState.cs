/*
 * Defines four window states: maximised, windowed, and minimised from either one.
 */
namespace Obrotro.RDPViewer
{
    public enum InternalWindowStates
    {
        Maximized,
        Windowed,
        MinimizedFromMaximized,
        MinimizedFromWindowed
    }
}
