using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MileRel.Example
{
    static class Program
    {
        static int Main()
        {
            bool hadSettings = Directory.GetFiles(Application.persistentDataPath, "Settings.*").Any();
            foreach (var step in GameStart.Boot()) Console.WriteLine("step: " + step);
            var file = Directory.GetFiles(Application.persistentDataPath, "Settings.*").Single();
            Console.WriteLine((hadSettings ? "settings read from " : "settings written to ") + file);
            return 0;
        }
    }
}
