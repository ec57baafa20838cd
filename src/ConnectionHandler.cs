/*
 * Declares an empty internal class with no members or behavior.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using FirmwareUpdaterTcp.Container;

namespace FirmwareUpdaterTcp
{
    internal class ConnectionHandler
    {
    }
}
