"""Service stub: YouTube's search results page, its watch pages and the video files they link to.
Every catalog track is one video, id "yt" + track id, titled "artist - title", but one that nobody
uploaded ("uploads": [], as in vk.py); a search lists the tracks that share words with the query,
most shared first. A watch page holds the player's stream
map (url_encoded_fmt_stream_map) pointing at the media host, and the click-to-buy description when
the track's album is on sale ("onSale" in the catalog). The media is stubs/media/track.mp4 for
every video, with Range."""
import html, os, re
from urllib.parse import quote

MEDIA = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "media", "track.mp4")
MEDIA_HOST = "r1---sn-stub.googlevideo.com"

PAGE = '<!DOCTYPE html><html><head><title>%s - YouTube</title></head><body>%s</body></html>'
ITEM = ('<li><div class="yt-lockup" data-context-item-id="%(id)s" item-views="%(views)d">'
        '<span class="video-time">%(time)s</span>'
        '<h3 class="yt-lockup-title"><a class="yt-uix-tile-link" title="%(title)s" href="/watch?v=%(id)s">%(title)s</a></h3>'
        '<div class="yt-lockup-byline">by <a class="g-hovercard yt-user-name" href="/user/%(user)s">%(artist)s</a></div>'
        '</div></li>\n')


def words(text):
    return set(re.findall(r"\w+", text.lower()))


def videos(catalog):
    for album in catalog["albums"]:
        for track in album["tracks"]:
            if track.get("uploads", True) != []:
                yield "yt%d" % track["id"], album, track


def search(req, catalog):
    query = req.query.get("search_query", "")
    found = []
    for video_id, album, track in videos(catalog):
        shared = len(words(query) & words(album["artist"] + " " + track["title"]))
        if shared:
            found.append((shared, video_id, album, track))
    found.sort(key=lambda f: -f[0])
    items = "".join(ITEM % {
        "id": video_id, "views": track["id"], "time": "%d:%02d" % divmod(track["duration"], 60),
        "title": html.escape(album["artist"] + " - " + track["title"]),
        "artist": html.escape(album["artist"]), "user": quote(album["artist"].replace(" ", ""))}
        for _, video_id, album, track in found)
    body = '<ol id="search-results" class="item-section">\n%s</ol>' % items if found else \
        '<div class="search-message">No results for %s</div>' % html.escape(query)
    req.reply(PAGE % (html.escape(query), body), "text/html; charset=utf-8")


def watch(req, catalog):
    for video_id, album, track in videos(catalog):
        if video_id == req.query.get("v"):
            break
    else:
        return req.reply("This video is unavailable.", status=404)
    stream = "itag=18&type=%s&url=%s" % (quote('video/mp4; codecs="avc1.42001E, mp4a.40.2"', safe=""),
                                          quote("http://%s/videoplayback?id=%s&itag=18" % (MEDIA_HOST, video_id), safe=""))
    description = ' class="click-to-buy"' if album.get("onSale") else ""
    body = ('<div id="watch-description-content"%s><p>%s</p></div>'
            '<script>var ytplayer = ytplayer || {};ytplayer.config = {"args": {"video_id": "%s", '
            '"length_seconds": "%d", "url_encoded_fmt_stream_map": "%s"}};</script>') % (
        description, html.escape(album["title"]), video_id, track["duration"], stream.replace("&", "\\u0026"))
    req.reply(PAGE % (html.escape(album["artist"] + " - " + track["title"]), body), "text/html; charset=utf-8")


def site(req, catalog):
    {"/results": search, "/watch": watch}.get(req.path, lambda r, c: r.reply("not found", status=404))(req, catalog)


def media(req, catalog):
    if req.path == "/videoplayback" and any(v == req.query.get("id") for v, _, _ in videos(catalog)):
        with open(MEDIA, "rb") as f:
            req.reply(f.read(), "video/mp4")
    else:
        req.reply("not found", status=404)


HOSTS = {
    "www.youtube.com": site,
    "youtube.com": site,
    MEDIA_HOST: media,
}
