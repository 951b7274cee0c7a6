/*
 * Builds SOAP faults whose code is given as a slash-separated chain of prefix:name segments.
 * ParseFaultCode splits the chain and replaces each known prefix with its ONVIF namespace. It then
 * passes the resulting (name, namespace) pairs, in their original order, to
 * Extensions.CreateFaultCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Camera.OnvifProtocol.Communication
{
    internal class OnvifFaultException : FaultException
    {
        public OnvifFaultException( string description, string faultPattern ) : base( description, ParseFaultCode( faultPattern ) )
        {
        }

        /// <summary>
        /// The reason code (an OnvifFaultReasonCode name) becomes the reason text and a subcode in
        /// the device service namespace under code, e.g. env:Sender / tds:UserDoesntExist.
        /// </summary>
        public OnvifFaultException( FaultCode code, string reasonCode ) : base( reasonCode, code.Create( ParseFaultCode( "tds:" + reasonCode ) ) )
        {
        }

        private static System.ServiceModel.FaultCode ParseFaultCode( string faultPattern )
        {
            // For example, "wsan:ActionNotSupported" yields one pair: ActionNotSupported with the
            // ONVIF action fault namespace. A segment without a colon makes item[1] throw
            // IndexOutOfRangeException.
            List<string[]> list = faultPattern.Split( '/' )
                .Select( item => item.Split( ':' ) )
                .ToList();

            list.ForEach( item => { item[0] = GetNamespaceByPrefix( item[0] ); } );

            return Extensions.CreateFaultCode( list.Select( item => new Tuple<string, string>( item[1], item[0] ) ).ToArray() );
        }

        private static string GetNamespaceByPrefix( string prefix )
        {
            switch ( prefix )
            {
                case "tds":
                    return "http://www.onvif.org/ver10/device/wsdl";
                case "wsan":
                    return "http://www.onvif.org/ver10/actionfault";
                default:
                    // Only the tds and wsan prefixes are mapped; any other prefix throws here.
                    throw new NotImplementedException();
            }
        }
    }
}
