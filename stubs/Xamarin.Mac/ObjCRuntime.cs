// Stand-in for Xamarin.Mac (ObjCRuntime): selectors, and sending a selector to an object by
// finding its [Export]ed method through reflection, as the Objective-C runtime would.
using System;
using System.Reflection;
using Foundation;

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector( string name )
        {
            Name = name;
        }

        internal string Name { get; }
    }

    internal static class Messaging
    {
        // Invokes the method of target exported under selector; false when target has none.
        internal static bool Send( object target, string selector, params object[] args )
        {
            if ( target == null )
            {
                return false;
            }
            foreach ( MethodInfo method in target.GetType().GetMethods( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ) )
            {
                ExportAttribute export = method.GetCustomAttribute<ExportAttribute>();
                if ( export != null && export.Selector == selector )
                {
                    int count = method.GetParameters().Length;
                    object[] parameters = new object[count];
                    Array.Copy( args, parameters, Math.Min( count, args.Length ) );
                    method.Invoke( target, parameters );
                    return true;
                }
            }
            return false;
        }
    }
}
