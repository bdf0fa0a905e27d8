/*
 * Declares an empty internal class with only a parameterless constructor.
 */
using System.Management;
using System.Net.Sockets;
using System.ServiceProcess;

namespace TesterCore
{
    class Printing
    {
        public Printing()
        {

        }

    }
}
