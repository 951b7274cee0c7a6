/*
 * Gives every input source a serialized name, a number set at construction, and a token built on
 * first read and then cached.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Camera.Common
{
    [DataContract]
    public abstract class InputSourceBase : IMediaConfiguration
    {
        private string sourceToken;

        protected InputSourceBase( string name, int sourceNumber )
        {
            Name = name;
            SourceNumber = sourceNumber;
        }

        [DataMember]
        public string Name { get; private set; }

        public int SourceNumber { get; }

        public string Token
        {
            get
            {
                if ( string.IsNullOrWhiteSpace( sourceToken ) )
                {
                    // Takes the first seven characters of a new GUID when Name is blank, otherwise
                    // Name after TrimExtraSymbols, then appends _Token, so a blank-named source
                    // gets a random token.
                    sourceToken = ( string.IsNullOrWhiteSpace( Name ) ? new string( Guid.NewGuid().ToString().Take( 7 ).ToArray() ) : Name.TrimExtraSymbols() ) + "_Token";
                }
                return sourceToken;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
