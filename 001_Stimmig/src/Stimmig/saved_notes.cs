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

/// <summary>Was eine:r bei den Notizen geändert hat:<br />
/// der stand, der danach gelten soll, und wie der Speicher angenommen wurde.</summary>
internal sealed record saved_notes(piece_entry piece, string remark);
