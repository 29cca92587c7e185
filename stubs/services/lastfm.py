"""Service stub: last.fm's web service (ws.audioscrobbler.com/2.0, XML answers) and its image
host. album.getinfo finds an album of catalog.json by artist and album name and gives its cover
in last.fm's sizes; every cover is served as media/cover.jpg. Other methods are added to METHODS.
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
            return req.reply(lfm("<album><name>%s</name><artist>%s</artist><id>%d</id>%s</album>"
                                 % (escape(album["title"]), escape(album["artist"]), album["id"], images)),
                             "text/xml; charset=utf-8")
    req.reply(lfm("<error code=\"6\">Album not found</error>", "failed"), "text/xml; charset=utf-8")


METHODS = {"album.getinfo": album_getinfo}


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
