// Stand-in replacement of Yarn Spinner's runtime, written for this build: its error and delegate types.
namespace Yarn
{
    using System;

    /// <summary>A script that cannot be compiled or run. It is an InvalidOperationException, which
    /// is what callers catch when a statement cannot be evaluated.</summary>
    public class YarnException : InvalidOperationException
    {
        public YarnException(string message) : base(message) { }
    }

    /// <summary>Receives the dialogue's debug and error messages.</summary>
    public delegate void Logger(string message);

    /// <summary>Chooses option number <paramref name="selectedOptionIndex"/> of an option set.</summary>
    public delegate void OptionChooser(int selectedOptionIndex);
}
