/*
 * Acts as a message encoding binding element that wraps a standard UTF-8 text encoding element. It
 * passes that element's encoder factory, together with the service URL and the XML version line
 * flag, to IncomingMessageFixerMessageEncoderFactory. The message version is stored only in the
 * inner element, so the property, Clone and the factory all read it from there. Each channel
 * factory or listener build, and each capability check, first registers this element in the
 * binding parameters and then defers to the next element in the binding stack.
 */
using System;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Camera.OnvifProtocol.Communication
{
    internal class IncomingMessageFixerTextMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private readonly TextMessageEncodingBindingElement textMessageEncodingBindingElement;
        private string serviceUrl;
        private readonly bool addXmlVersionLine;

        public IncomingMessageFixerTextMessageEncodingBindingElement( MessageVersion messageVersion, string serviceUrl, bool addXmlVersionLine )
        {
            // The encoding is fixed to UTF-8; only the message version comes from the caller.
            this.textMessageEncodingBindingElement = new TextMessageEncodingBindingElement( messageVersion, Encoding.UTF8 );
            this.serviceUrl = serviceUrl;
            this.addXmlVersionLine = addXmlVersionLine;
        }

        public override BindingElement Clone()
        {
            // Because the version is read from the inner element, a value assigned through the
            // MessageVersion setter carries over into the clone.
            return new IncomingMessageFixerTextMessageEncodingBindingElement( this.textMessageEncodingBindingElement.MessageVersion, this.serviceUrl, this.addXmlVersionLine );
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new IncomingMessageFixerMessageEncoderFactory( this.textMessageEncodingBindingElement.CreateMessageEncoderFactory(), this.serviceUrl, this.addXmlVersionLine );
        }

        public override MessageVersion MessageVersion
        {
            get { return this.textMessageEncodingBindingElement.MessageVersion; }
            set { this.textMessageEncodingBindingElement.MessageVersion = value; }
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>( BindingContext context )
        {
            if ( context == null )
            {
                throw new ArgumentNullException( "context" );
            }

            // Transport elements further down the stack look for a message encoding binding
            // element in the binding parameters, and this is how this encoder reaches them.
            context.BindingParameters.Add( this );
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>( BindingContext context )
        {
            if ( context == null )
            {
                throw new ArgumentNullException( "context" );
            }

            context.BindingParameters.Add( this );
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelFactory<TChannel>( BindingContext context )
        {
            if ( context == null )
            {
                throw new ArgumentNullException( "context" );
            }

            context.BindingParameters.Add( this );
            return context.CanBuildInnerChannelFactory<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>( BindingContext context )
        {
            if ( context == null )
            {
                throw new ArgumentNullException( "context" );
            }

            context.BindingParameters.Add( this );
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override T GetProperty<T>( BindingContext context )
        {
            // Only reader quotas are answered by the inner text element; every other property type
            // falls through to the base implementation.
            if ( typeof( T ) == typeof( XmlDictionaryReaderQuotas ) )
            {
                return this.textMessageEncodingBindingElement.GetProperty<T>( context );
            }

            return base.GetProperty<T>( context );
        }
    }
}
