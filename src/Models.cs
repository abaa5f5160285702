/*
 * Holds two records: a resolved playable stream, and a bundle of channel list, guide and channel
 * callbacks.
 */
namespace Alletia;

/// Opgeloste stream; live has `Live` set.
record PlayItem(string Title, string Url, string Key, string Type, string Sid, string Ep, long StartMs, bool Live = false);

record LiveInfo(List<Channel> List, Epg Epg, Func<Channel?> Current, Func<Channel, PlayItem> Select, Func<Channel, bool> IsFav, Action<Channel> ToggleFav);
