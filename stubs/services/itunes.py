"""Service stub: the iTunes Search API (songs) and the preview files its results link to.
A search lists the catalog tracks that share words with the term (in the artist and title, or only
in the field that attribute=artistTerm or albumTerm names), most shared first; the preview of every
track is stubs/media/track.mp4."""
import os, re

MEDIA = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "media", "track.mp4")
PREVIEW_HOST = "audio.itunes.apple.com"


def words(text):
    return set(re.findall(r"\w+", text.lower()))


def search(req, catalog):
    if req.path != "/search":
        return req.reply("not found", status=404)
    term = words(req.query.get("term", ""))
    found = []
    for album in catalog["albums"]:
        for number, track in enumerate(album["tracks"], 1):
            field = {"artistTerm": album["artist"], "albumTerm": album["title"]}.get(
                req.query.get("attribute"), album["artist"] + " " + track["title"])
            shared = len(term & words(field))
            if shared:
                found.append((shared, {
                    "wrapperType": "track", "kind": "song", "trackId": track["id"], "collectionId": album["id"],
                    "artistName": album["artist"], "collectionName": album["title"], "trackName": track["title"],
                    "trackNumber": number, "trackTimeMillis": track["duration"] * 1000,
                    "previewUrl": "http://%s/preview/%d.m4a" % (PREVIEW_HOST, track["id"])}))
    found.sort(key=lambda f: -f[0])
    req.json({"resultCount": len(found), "results": [r for _, r in found]})


def preview(req, catalog):
    ids = {"/preview/%d.m4a" % t["id"] for a in catalog["albums"] for t in a["tracks"]}
    if req.path in ids:
        with open(MEDIA, "rb") as f:
            req.reply(f.read(), "audio/mp4")
    else:
        req.reply("not found", status=404)


HOSTS = {
    "itunes.apple.com": search,
    PREVIEW_HOST: preview,
}
