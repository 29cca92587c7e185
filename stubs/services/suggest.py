"""Service stub: Google's search suggestions as YouTube asks for them
(suggestqueries.google.com/complete/search, JSON). It completes the query to "artist - title" of
the catalog tracks that start with it, lower case as the service gives them."""


def complete(req, catalog):
    if req.path != "/complete/search":
        return req.reply("not found", status=404)
    q = " ".join(req.query.get("q", "").lower().split())
    found = []
    for album in catalog["albums"]:
        for track in album["tracks"]:
            text = ("%s - %s" % (album["artist"], track["title"])).lower()
            if q and text.startswith(q) and text not in found:
                found.append(text)
    req.json([req.query.get("q", ""), [[text, 0, []] for text in found], {"k": 1}])


HOSTS = {"suggestqueries.google.com": complete}
