"""Service stub: the program's update service, which tells the newest released version.
The catalog's "releases" lists the versions; the answer is the highest of them as plain text."""


def update_service(req, catalog):
    if req.path != "/Update":
        return req.reply("not found", status=404)
    newest = max(catalog["releases"], key=lambda v: [int(p) for p in v.split(".")])
    req.reply(newest)


HOSTS = {
    "www.update-service.example": update_service,
}
