using Camera.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Serialization;
using Theming.Common;

namespace Camera.UI
{
    /// <summary>
    /// Provides common behavior for <see cref="IBrandingProvider"/>.
    /// </summary>
    /// <seealso cref="IBrandingProvider"/>
    public abstract class BrandingProviderBase : IThemeProvider, IBrandingProvider, IPublicKeysProvider
    {
        /// <summary>
        /// Built on first read of Theme and then reused; it is never rebuilt, so later changes to
        /// the resources are not picked up.
        /// </summary>
        private AppTheme theme;

        private readonly string themeResource;
        private readonly string snapshotResource;

        /// <summary>
        /// Gets a collection of <see cref="PublicKeysHolder"/> to make them available in the system information window.
        /// </summary>
        public abstract IDictionary<string, PublicKeysHolder> GetPublicKeysHolders();

        /// <summary>
        /// Gets an assembly that contains resources required by the derived type.
        /// </summary>
        public abstract Assembly GetResourceContainerAssembly();

        /// <summary>
        /// Initializes a new instance of the BrandingProviderBase class.
        /// </summary>
        /// <param name="themeResource">A path to embedded resource (theme itself) that is relative to an assembly returned by a call to <see cref="GetResourceContainerAssembly"/>.</param>
        /// <param name="snapshotResource">A path to embedded resource (theme snapshot itself) that is relative to an assembly returned by a call to <see cref="GetResourceContainerAssembly"/>.</param>
        protected BrandingProviderBase(string themeResource, string snapshotResource)
        {
            this.themeResource = themeResource;
            this.snapshotResource = snapshotResource;
        }

        /// <summary>
        /// Gets a theme for the application.
        /// </summary>
        public AppTheme Theme
        {
            get
            {
                // Not synchronized, so two threads reading Theme at the same time may each
                // deserialize their own copy.
                if (theme == null)
                {
                    theme = GetFromResource();
                }
                return theme;
            }
        }

        /// <summary>
        /// Gets an array of bytes that are resource with a given relative path.
        /// </summary>
        /// <param name="resource">Path to the resource relative to the assembly returned by <see cref="GetResourceContainerAssembly"/> method.</param>
        /// <returns>An array of bytes.</returns>
        public byte[] GetArrayFromResource(string resource)
        {
            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                // The source stream is only copied, not disposed; only the MemoryStream is
                // released.
                this.GetStreamFromResource(resource).CopyTo(stream);
                result = stream.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Creates a new localization manager that is used in the application.
        /// </summary>
        /// <returns>Created localization manager.</returns>
        protected virtual ResourceManager GetResourceManager()
        {
            return null;
        }

        private AppTheme GetFromResource()
        {
            // The theme stream is handed to the serializer and not disposed here.
            AppTheme theme = (AppTheme)new XmlSerializer(typeof(AppTheme)).Deserialize(this.GetStreamFromResource(themeResource));

            // The snapshot stream stays open and is owned by the theme, so this method must not
            // wrap it in a using block.
            theme.SnapshotStream = GetStreamFromResource(snapshotResource);
            // Null unless a derived class overrides GetResourceManager.
            theme.ResourceManager = GetResourceManager();
            return theme;
        }

        private Stream GetStreamFromResource(string resource)
        {
            // Resource names are matched exactly, so the path must be the full manifest name
            // inside the assembly returned by GetResourceContainerAssembly.
            Stream stream = this.GetResourceContainerAssembly().GetManifestResourceStream(resource);
            // A missing resource returns null rather than throwing, so it is turned into an
            // exception here that names the path.
            if (stream == null)
            {
                throw new Exception("Cannot find resource by path: " + resource);
            }
            return stream;
        }
    }
}
