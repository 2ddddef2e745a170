using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NorvaFen.Tests")]
[assembly: InternalsVisibleTo("NorvaFen.ShopServices")]
