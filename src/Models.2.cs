using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace Alletia;

/// <summary>
/// Added defaults to 0 when omitted; every other field is required.
/// </summary>
record VodItem(string Type, string Sid, string Name, string Icon, string Rating, string Ext, long Added = 0);
record Episode(string Id, int Season, int Num, string Title, string Ext, string Plot, string Image);
/// <summary>
/// Episodes holds the list of episodes for the title.
/// </summary>
record VodInfo(string Plot, string Year, string Genre, string Cast, string Director, string Backdrop, List<Episode> Episodes);
