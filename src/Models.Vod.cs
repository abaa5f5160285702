/*
 * Records carry catalogue items, their details and episodes; Year and Length are optional
 * init-only values set outside the positional constructor.
 */
using System.Collections.Generic;

namespace Alletia;

record VodItem(string Type, string Sid, string Name, string Icon, string Rating, string Ext, long Added = 0)
{
    public string? Year { get; init; }   // null = unknown
}
record Episode(string Id, int Season, int Num, string Title, string Ext, string Plot, string Image)
{
    public int Length { get; init; }   // minutes, 0 = unknown
}
/// <summary>
/// Copies made with `with` share one Episodes list, so changes to that list show in every copy.
/// </summary>
record VodInfo(string Plot, string Year, string Genre, string Cast, string Director, string Backdrop, List<Episode> Episodes);
