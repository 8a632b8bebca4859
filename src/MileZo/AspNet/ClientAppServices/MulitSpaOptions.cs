using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MileZo.AspNet.ClientAppServices
{
    public class MulitSpaOptions
    {
        private PathString _defaultPage = "/index.html";

        /// <summary>
        /// 静态文件路径默认为 "/"
        /// </summary>
        public string PublicPath { get; set; } = "/";

        /// <summary>
        /// 默认开发模式下启动超时时间为120秒
        /// </summary>
        public TimeSpan StartupTimeout { get; set; } = TimeSpan.FromSeconds(120);



        public MulitSpaOptions()
        {
        }

        /// <summary>
        /// Copies only the default page, its static file options and the source path. PublicPath
        /// and StartupTimeout keep "/" and 120 seconds, and DistPath stays null.
        /// </summary>
        internal MulitSpaOptions(MulitSpaOptions copyFromOptions)
        {
            // This writes the field directly, without the setter's check. The source's value is
            // already either "/index.html" or one the setter accepted.
            _defaultPage = copyFromOptions.DefaultPage;
            DefaultPageStaticFileOptions = copyFromOptions.DefaultPageStaticFileOptions;
            SourcePath = copyFromOptions.SourcePath;
        }



        /// <summary>
        /// Gets or sets the path to the default file used by the Angular application to serve its client-side routes.
        /// If no value is set, the default is "/index.html".
        /// </summary>
        public PathString DefaultPage
        {
            get => _defaultPage;
            set
            {
                // An unset PathString has a null Value, so both unset and "" throw.
                if (string.IsNullOrEmpty(value.Value))
                {
                    throw new ArgumentException($"The value for {nameof(DefaultPage)} cannot be null or empty.");
                }

                _defaultPage = value;
            }
        }


        /// <summary>
        /// Gets options to control how the <see cref="DefaultPage"/> payload is served. 
        /// The default value is null, which means the default <see cref="StaticFileOptions"/> will be used.
        /// </summary>
        public StaticFileOptions DefaultPageStaticFileOptions { get; set; }


        public string SourcePath { get; set; }


        public string DistPath { get; set; }
    }


}
