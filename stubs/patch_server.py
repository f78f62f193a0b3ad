# Stand-in for the patch web server: serves a folder on 127.0.0.1.
# The launcher reaches it as an HTTP proxy (http_proxy), so each request is answered by its URL's path alone.
# Usage: python3 patch_server.py ROOT PORT
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


handler = functools.partial(Handler, directory=sys.argv[1])
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), handler).serve_forever()
