// A short ASCOM client: registers the driver as COM registration would (with /u: unregisters it
// and ends), creates the real Rotator and calls one member a line from standard input, as a
// late-binding script client does, e.g. "Connected = true", "Move 20", "Position",
// "CommandString BSdl2000 true", "SetupDialog". The driver is disposed at the end of input.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

using ASCOM.MaestroRotator;

namespace RotatorClient
{
    static class Program
    {
        [STAThread]
        static void Main( string[] args )
        {
            if( args.Length > 0 && args[0] == "/u" )
            {
                Rotator.UnregisterASCOM( typeof( Rotator ) );
                Console.WriteLine( "unregistered" );
                return;
            }
            Rotator.RegisterASCOM( typeof( Rotator ) );
            Console.WriteLine( "registered" );
            Rotator rotator = new Rotator();
            string line;
            while( ( line = Console.ReadLine() ) != null )
            {
                if( line.Trim().Length == 0 )
                {
                    continue;
                }
                try
                {
                    Console.WriteLine( line + " -> " + Call( rotator, line.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries ) ) );
                }
                catch( Exception ex )
                {
                    Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine( line + " -> " + error.GetType().FullName + ": " + error.Message );
                }
            }
            rotator.Dispose();
        }

        // "Name = value" sets a property, "Name" reads one, "Name arg ..." calls a method.
        private static object Call( object driver, string[] words )
        {
            PropertyInfo property = driver.GetType().GetProperty( words[0] );
            if( property != null && words.Length == 3 && words[1] == "=" )
            {
                property.SetValue( driver, Convert.ChangeType( words[2], property.PropertyType, CultureInfo.InvariantCulture ) );
                return "done";
            }
            if( property != null && words.Length == 1 )
            {
                return property.GetValue( driver );
            }
            MethodInfo method = driver.GetType().GetMethods().First( m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1 );
            object[] arguments = method.GetParameters().Select( ( p, i ) => Convert.ChangeType( words[i + 1], p.ParameterType, CultureInfo.InvariantCulture ) ).ToArray();
            return method.Invoke( driver, arguments ) ?? "done";
        }
    }
}
