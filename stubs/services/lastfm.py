"""Service stub: last.fm's web service (ws.audioscrobbler.com/2.0, XML answers) and its image
host. album.getinfo finds an album of catalog.json by artist and album name and gives its cover
in last.fm's sizes, release date and tracks; every cover is served as media/cover.jpg.
artist.search, album.search and track.search find the names in which every word of the query
starts a word (paged by page and limit); track.getinfo gives a track's duration and album.
"""
import os, re
from xml.sax.saxutils import escape

MEDIA = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "media", "cover.jpg")
IMAGE_HOST = "userserve-ak.last.fm"
SIZES = {"small": "34s", "medium": "64s", "large": "174s", "extralarge": "300x300"}


def lfm(body, status="ok"):
    return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<lfm status=\"%s\">%s</lfm>" % (status, body)


def same(a, b, autocorrect):
    # With autocorrect, last.fm also takes a name written with other spacing or punctuation.
    if autocorrect:
        a, b = re.sub(r"\W", "", a), re.sub(r"\W", "", b)
    return a.lower() == b.lower()


def album_getinfo(req, catalog):
    autocorrect = req.query.get("autocorrect") == "1"
    for album in catalog["albums"]:
        if same(album["artist"], req.query.get("artist", ""), autocorrect) \
                and same(album["title"], req.query.get("album", ""), autocorrect):
            images = "".join("<image size=\"%s\">http://%s/serve/%s/%d.jpg</image>" % (size, IMAGE_HOST, path, album["id"])
                             for size, path in SIZES.items())
            tracks = "".join("<track rank=\"%d\"><name>%s</name><duration>%d</duration></track>"
                             % (n + 1, escape(t["title"]), t["duration"]) for n, t in enumerate(album["tracks"]))
            return req.reply(lfm("<album><name>%s</name><artist>%s</artist><id>%d</id>%s"
                                 "<releasedate>    1 Jan %d, 00:00</releasedate><tracks>%s</tracks></album>"
                                 % (escape(album["title"]), escape(album["artist"]), album["id"], images,
                                    album["year"], tracks)),
                             "text/xml; charset=utf-8")
    req.reply(lfm("<error code=\"6\">Album not found</error>", "failed"), "text/xml; charset=utf-8")


def starts_words(query, text):
    have = re.findall(r"\w+", text.lower())
    wanted = re.findall(r"\w+", query.lower())
    return bool(wanted) and all(any(h.startswith(w) for h in have) for w in wanted)


def search(kind, names):
    """kind.search: names is a list of (name, artist or None) found in the catalog."""
    def method(req, catalog):
        query = req.query.get(kind, "")
        found = []
        for name, artist in names(catalog):
            if starts_words(query, name if artist is None else artist + " " + name) and (name, artist) not in found:
                found.append((name, artist))
        limit, page = int(req.query.get("limit", 30)), int(req.query.get("page", 1))
        items = "".join("<%s><name>%s</name>%s<url>http://www.last.fm/music/%s</url></%s>"
                        % (kind, escape(name), "" if artist is None else "<artist>%s</artist>" % escape(artist),
                           escape(name), kind) for name, artist in found[(page - 1) * limit:page * limit])
        req.reply(lfm("<results for=\"%s\" xmlns:opensearch=\"http://a9.com/-/spec/opensearch/1.1/\">"
                      "<opensearch:Query role=\"request\" searchTerms=\"%s\" startPage=\"%d\"/>"
                      "<opensearch:totalResults>%d</opensearch:totalResults>"
                      "<opensearch:startIndex>%d</opensearch:startIndex>"
                      "<opensearch:itemsPerPage>%d</opensearch:itemsPerPage><%smatches>%s</%smatches></results>"
                      % (escape(query), escape(query), page, len(found), (page - 1) * limit, limit, kind, items, kind)),
                  "text/xml; charset=utf-8")
    return method


def track_getinfo(req, catalog):
    for album in catalog["albums"]:
        for track in album["tracks"]:
            if same(album["artist"], req.query.get("artist", ""), False) and same(track["title"], req.query.get("track", ""), False):
                return req.reply(lfm("<track><id>%d</id><name>%s</name><duration>%d</duration><artist><name>%s</name></artist>"
                                     "<album position=\"1\"><artist>%s</artist><title>%s</title></album></track>"
                                     % (track["id"], escape(track["title"]), track["duration"] * 1000, escape(album["artist"]),
                                        escape(album["artist"]), escape(album["title"]))),
                                 "text/xml; charset=utf-8")
    req.reply(lfm("<error code=\"6\">Track not found</error>", "failed"), "text/xml; charset=utf-8")


METHODS = {
    "album.getinfo": album_getinfo,
    "track.getinfo": track_getinfo,
    "artist.search": search("artist", lambda c: [(a["artist"], None) for a in c["albums"]]),
    "album.search": search("album", lambda c: [(a["title"], a["artist"]) for a in c["albums"]]),
    "track.search": search("track", lambda c: [(t["title"], a["artist"]) for a in c["albums"] for t in a["tracks"]]),
}


def web_service(req, catalog):
    method = METHODS.get(req.query.get("method", "").lower())
    if req.path != "/2.0/" or method is None or not req.query.get("api_key"):
        return req.reply(lfm("<error code=\"3\">Invalid Method</error>", "failed"), "text/xml; charset=utf-8", 400)
    method(req, catalog)


def images(req, catalog):
    m = re.match(r"^/serve/[^/]+/(\d+)\.jpg$", req.path)
    if m and any(a["id"] == int(m.group(1)) for a in catalog["albums"]):
        with open(MEDIA, "rb") as f:
            req.reply(f.read(), "image/jpeg")
    else:
        req.reply("not found", status=404)


HOSTS = {
    "ws.audioscrobbler.com": web_service,
    IMAGE_HOST: images,
}
