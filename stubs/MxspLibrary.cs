// Stand-in for MxspLibrary, the driver library of the serial hardware, which is not rebuilt here:
// each call that would set a port's UART mode prints one line naming both numbers.
using System;

public static class MxspLibrary
{
    public static void SetUartMode(int port, int mode)
    {
        Console.WriteLine($"SetUartMode({port}, {mode})");
    }
}
