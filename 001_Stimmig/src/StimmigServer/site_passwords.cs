namespace StimmigServer;

/// <summary>The site's own passwords, one for the administration and one for the site.</summary>
internal sealed record site_passwords(password_hash? administration, password_hash? site);
