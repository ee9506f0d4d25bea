/*
 * Installs the DAL assembly resolver, then tries to load each command-line argument as an assembly
 * name, printing its file location or the load error message.
 */
using System;
using System.Reflection;
using Intel.GALDETRO.Common.DalAssembliesResolver;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Called before the loop, so every load below runs with the resolver in place.
            DalAssembliesResolver.AssembliesResolver();
            foreach (string name in args)
            {
                try
                {
                    Console.WriteLine(name + ": " + Assembly.Load(name).Location);
                }
                catch (Exception e)
                {
                    Console.WriteLine(name + ": " + e.Message);
                }
            }
        }
    }
}
