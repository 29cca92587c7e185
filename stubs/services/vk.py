"""Service stub: VK's audio search API, the two services that hand out its access keys (the
muzebra player parameters and the key server) and VK's media host with the files that the search
results point to.

A track's "uploads" field in catalog.json lists the durations (s) of the copies that VK users have
uploaded of it; a track without one has a single copy of its own duration. Copy n of track t has
aid t*10+n; every copy is served as media/track.mp3. Only keys handed out here open the search.
"""
import os, secrets, threading
from xml.sax.saxutils import escape

MEDIA = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "media", "track.mp3")
MEDIA_HOST = "cs1.vk.me"
KEYS = set()
LOCK = threading.Lock()


def new_key():
    key = secrets.token_hex(16)
    with LOCK:
        KEYS.add(key)
    return key


def player_params(req, catalog):
    if req.path == "/service/playerparams/" and req.method == "POST":
        req.json({"token": new_key(), "player": "html5"})
    else:
        req.reply("not found", status=404)


def key_server(req, catalog):
    if req.path == "/vk/mp3/get_key.php":
        req.reply(new_key() + "\n")
    else:
        req.reply("not found", status=404)


def copies(catalog):
    for album in catalog["albums"]:
        for track in album["tracks"]:
            for n, duration in enumerate(track.get("uploads", [track["duration"]])):
                yield album, track, n, duration


def audio_search(req, catalog):
    if req.path != "/method/audio.search.xml":
        return req.reply("not found", status=404)
    with LOCK:
        known = req.query.get("access_token") in KEYS
    if not known:
        return req.reply("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<error><error_code>5</error_code>"
                         "<error_msg>User authorization failed: invalid access_token.</error_msg></error>",
                         "text/xml; charset=utf-8")
    words = req.query.get("q", "").lower().split()
    found = [c for c in copies(catalog)
             if words and all(w in (c[0]["artist"] + " " + c[1]["title"]).lower() for w in words)]
    found = found[:int(req.query.get("count", "30"))]
    items = "".join(
        "<audio><aid>%d</aid><owner_id>%d</owner_id><artist>%s</artist><title>%s</title>"
        "<duration>%d</duration><url>http://%s/u%d/audios/%d.mp3</url></audio>"
        % (t["id"] * 10 + n, a["id"], escape(a["artist"]), escape(t["title"]), d, MEDIA_HOST, a["id"], t["id"] * 10 + n)
        for a, t, n, d in found)
    req.reply("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<response list=\"true\"><count>%d</count>%s</response>"
              % (len(found), items), "text/xml; charset=utf-8")


def media(req, catalog):
    name = req.path.rsplit("/", 1)[-1]
    aid = int(name[:-4]) if name.endswith(".mp3") and name[:-4].isdigit() else -1
    if any(t["id"] * 10 + n == aid for a, t, n, d in copies(catalog)):
        with open(MEDIA, "rb") as f:
            req.reply(f.read(), "audio/mpeg")
    else:
        req.reply("not found", status=404)


HOSTS = {
    "muzebra.com": player_params,
    "keyserver.example": key_server,
    "api.vk.com": audio_search,
    MEDIA_HOST: media,
}
