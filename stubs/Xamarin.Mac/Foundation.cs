// Stand-in for Xamarin.Mac (Foundation): plain objects, strings, URLs and the process facts
// (bundle folder, system version) of the stand-in Mac.
using System;
using AppKit;
using ObjCRuntime;

namespace Foundation
{
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute( string name )
        {
            Name = name;
        }

        internal string Name { get; }
    }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor )]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute( string selector )
        {
            Selector = selector;
        }

        internal string Selector { get; }
    }

    public class NSObject : IDisposable
    {
        public virtual void AwakeFromNib()
        {
        }

        public void BeginInvokeOnMainThread( Action action ) => NSApplication.Post( action );

        /// <summary>
        /// The delay is ignored and the method runs at once, where Foundation runs it later from
        /// the run loop.
        /// </summary>
        public void PerformSelector( Selector selector, NSObject withObject, double delay )
        {
            if ( !Messaging.Send( this, selector.Name, withObject ) )
            {
                Console.Error.WriteLine( $"{GetType()} does not respond to {selector.Name}" );
            }
        }

        /// <summary>
        /// Does nothing, unlike Xamarin.Mac, which releases the native object here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class NSString : NSObject
    {
        private readonly string _value;

        public NSString( string value )
        {
            _value = value;
        }

        public override string ToString() => _value;
    }

    public class NSNull : NSObject
    {
    }

    public class NSCoder : NSObject
    {
    }

    public class NSDictionary : NSObject
    {
    }

    public class NSNotification : NSObject
    {
    }

    public class NSError : NSObject
    {
        public nint Code { get; }
    }

    public class NSUrl : NSObject
    {
        private readonly string _url;

        public NSUrl( string url )
        {
            _url = url;
        }

        public string Path => _url.Contains( "://" ) ? Uri.UnescapeDataString( new Uri( _url ).AbsolutePath ) : _url;

        // The stand-in Mac has one volume, the boot volume.
        public bool TryGetResource( NSString key, out NSObject value, out NSError error )
        {
            if ( key.ToString() == "NSURLVolumeNameKey" )
            {
                value = new NSString( "Macintosh HD" );
                error = null;
                return true;
            }
            // Any other key fails here with a Code of 0, where Foundation answers many resource
            // keys.
            value = null;
            error = new NSError();
            return false;
        }

        public override string ToString() => _url;
    }

    public enum NSUrlRequestCachePolicy
    {
        ReloadIgnoringLocalAndRemoteCacheData
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest( NSUrl url, NSUrlRequestCachePolicy cachePolicy, double timeoutInterval )
        {
            Url = url;
        }

        public NSUrl Url { get; }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        /// <summary>
        /// The program's own folder, not an .app bundle as on macOS.
        /// </summary>
        public string BundlePath => AppContext.BaseDirectory.TrimEnd( '/' );
    }

    public struct NSOperatingSystemVersion
    {
        public long Major;
        public long Minor;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        // 10.15 unless MACOS_VERSION names another, e.g. "10.13".
        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                Version version = Version.Parse( Environment.GetEnvironmentVariable( "MACOS_VERSION" ) ?? "10.15" );
                return new NSOperatingSystemVersion { Major = version.Major, Minor = version.Minor };
            }
        }
    }
}
