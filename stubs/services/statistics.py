"""Service stub: the program's own statistics host and Google Analytics's collect endpoint.
The server keeps each hit; these only answer as the real services do."""


def statistics_host(req, catalog):
    # RemoteStatisticsCollector counts a body holding "ok" as delivered.
    req.reply("ok" if req.path == "/event" and "user_id" in req.query else "error")


def google_analytics(req, catalog):
    if req.path == "/collect":
        req.reply(b"GIF89a", "image/gif")
    else:
        req.reply("not found", status=404)


HOSTS = {
    "stats.tunesite.example": statistics_host,
    "www.google-analytics.com": google_analytics,
}
