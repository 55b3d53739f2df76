# Stand-in for the release server https://downloads.example, which is outside this project. It
# serves the folder it is given over HTTPS on 127.0.0.1:443 and answers /redirect?URL with a 302
# to URL, as the real server may send a request on elsewhere.
import functools, http.server, ssl, sys, urllib.parse

folder, cert, key = sys.argv[1:4]

class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.startswith("/redirect?"):
            self.send_response(302)
            self.send_header("Location", urllib.parse.unquote(self.path[len("/redirect?"):]))
            self.send_header("Content-Length", "0")
            self.end_headers()
        else:
            super().do_GET()

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(Handler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
