/*
 * Carries a socket number, a message text and a WALKServer_BL.EVENTOBL value as event data. All
 * three are fixed by the constructor and exposed through read-only properties, so no handler can
 * change what another handler sees.
 */
using System;
namespace BRIVONOR.TCPIP
{
    public class WALKServerEventArgs : EventArgs
    {

            private readonly int _socketnumber;
            private readonly string _msg;
            private readonly WALKServer_BL.EVENTOBL _ret;

            public WALKServerEventArgs(int SocketNumber, string Msg, WALKServer_BL.EVENTOBL ret)
            {
                _socketnumber = SocketNumber;
                _msg = Msg;
                _ret = ret; 
            }

            public int SocketNumber
            {
                get { return _socketnumber; }
            }

            public string Msg
            {
                get { return _msg; }
            }

            public WALKServer_BL.EVENTOBL ret
            {
                get { return _ret; }
            }
        }
    }
