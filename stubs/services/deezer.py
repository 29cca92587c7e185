"""Service stub: Deezer's public API (api.deezer.com/2.0): search (tracks, paged by index and
limit, 50 a page unless asked), search/album and album/{id}. A search finds the catalog tracks
or albums whose artist, album and title hold every word of the query; ids are the catalog's."""
import re


def words(text):
    return re.findall(r"\w+", text.lower())


def matches(query, text):
    have = set(words(text))
    return bool(words(query)) and all(w in have for w in words(query))


def artist(album):
    return {"id": album["id"] * 100, "name": album["artist"], "type": "artist"}


def album_ref(album):
    return {"id": album["id"], "title": album["title"], "artist": artist(album), "type": "album"}


def page(req, items, base):
    index, limit = int(req.query.get("index", 0)), int(req.query.get("limit", 50))
    body = {"data": items[index:index + limit], "total": len(items)}
    if index + limit < len(items):
        body["next"] = "http://api.deezer.com/2.0/%s&index=%d" % (base, index + limit)
    req.json(body)


def api(req, catalog):
    q = req.query.get("q", "")
    if req.path == "/2.0/search":
        tracks = [{"id": t["id"], "type": "track", "title": t["title"], "duration": t["duration"],
                   "artist": artist(a), "album": album_ref(a)}
                  for a in catalog["albums"] for t in a["tracks"]
                  if matches(q, " ".join((a["artist"], a["title"], t["title"])))]
        return page(req, tracks, "search?q=" + q)
    if req.path == "/2.0/search/album":
        albums = [album_ref(a) for a in catalog["albums"] if matches(q, a["artist"] + " " + a["title"])]
        return page(req, albums, "search/album?q=" + q)
    m = re.match(r"^/2\.0/album/(\d+)$", req.path)
    found = [a for a in catalog["albums"] if m and a["id"] == int(m.group(1))]
    if found:
        a = found[0]
        body = dict(album_ref(a), release_date="%d-01-01" % a["year"],
                    tracks={"data": [{"id": t["id"], "type": "track", "title": t["title"], "duration": t["duration"],
                                      "artist": artist(a)} for t in a["tracks"]]})
        return req.json(body)
    req.json({"error": {"type": "DataException", "message": "no data", "code": 800}})


HOSTS = {"api.deezer.com": api}
