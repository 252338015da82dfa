/*
 * Converts day counts to and from json_value records. counted_day holds a day's hits, the windows,
 * mac and player counts, and a list of video_count entries, each of which converts itself. Reading
 * passes every field through a json.as_* call together with a label naming the record and field.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.StaticFiles;
using Photino.NET;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading.RateLimiting;

namespace Stimmig;

/// <summary>Die Zählung eines Videos: wie oft es begonnen und wie oft es zu Ende gesehen wurde.</summary>
internal sealed record video_count(string id, int started, int finished)
{
    /// <summary>
    /// Each member is looked up by name and converted with a label such as "video_count.started",
    /// so the same converter can name the field it was handed.
    /// </summary>
    public static video_count from_json(json_value value) => new(
        id: json.as_text(value.member("id"), "video_count.id"),
        started: json.as_whole(value.member("started"), "video_count.started"),
        finished: json.as_whole(value.member("finished"), "video_count.finished"));

    /// <summary>
    /// Writes the same three member names that from_json reads.
    /// </summary>
    public json_value to_json() => json.@record()
        .@set("id", json.text(id))
        .@set("started", json.number(started))
        .@set("finished", json.number(finished));
}

/// <summary>Ein Zähltag: die Aufrufe, dazu nach Windows, Mac und Player getrennt, und die Videos des Tages.</summary>
internal sealed record counted_day(string date, int hits, int windows, int mac, int player, List<video_count> videos)
{
    /// <summary>
    /// Each videos item must pass json.as_record, labelled "counted_day.videos", before
    /// video_count.from_json reads its fields.
    /// </summary>
    public static counted_day from_json(json_value value) => new(
        date: json.as_text(value.member("date"), "counted_day.date"),
        hits: json.as_whole(value.member("hits"), "counted_day.hits"),
        windows: json.as_whole(value.member("windows"), "counted_day.windows"),
        mac: json.as_whole(value.member("mac"), "counted_day.mac"),
        player: json.as_whole(value.member("player"), "counted_day.player"),
        videos: json.as_list(value.member("videos"), "counted_day.videos", item => video_count.from_json(json.as_record(item, "counted_day.videos"))));

    /// <summary>
    /// Uses the member names from_json expects; each video is written by video_count.to_json.
    /// </summary>
    public json_value to_json() => json.@record()
        .@set("date", json.text(date))
        .@set("hits", json.number(hits))
        .@set("windows", json.number(windows))
        .@set("mac", json.number(mac))
        .@set("player", json.number(player))
        .@set("videos", json.list(videos, item => item.to_json()));
}
