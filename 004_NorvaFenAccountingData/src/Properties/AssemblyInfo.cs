using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NorvaFen.Tests")]
