#!/usr/bin/env python3
"""Stand-in for the update site (https://combinado.example/atualizacoes/), which can't be had here.

Serves a folder (versao.json and the combinado-X.Y.Z.zip packages) as static files over https on
127.0.0.1, with a self-signed certificate for 127.0.0.1 made by the openssl command. It prints the
certificate's path: the installer's run trusts it through SSL_CERT_FILE.

Uso: python3 stubs/site-atualizacoes.py PASTA [PORTA]   (porta padrão 8443)
"""
import functools
import http.server
import os
import ssl
import subprocess
import sys
import tempfile

pasta = sys.argv[1]
porta = int(sys.argv[2]) if len(sys.argv) > 2 else 8443

certificados = os.path.join(tempfile.gettempdir(), "site-atualizacoes")
os.makedirs(certificados, exist_ok=True)
certificado = os.path.join(certificados, "cert.pem")
chave = os.path.join(certificados, "chave.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1",
                "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                "-keyout", chave, "-out", certificado], check=True, capture_output=True)

contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
contexto.load_cert_chain(certificado, chave)
servidor = http.server.ThreadingHTTPServer(
    ("127.0.0.1", porta), functools.partial(http.server.SimpleHTTPRequestHandler, directory=pasta))
servidor.socket = contexto.wrap_socket(servidor.socket, server_side=True)
print("Certificado:", certificado, flush=True)
print(f"Servindo {os.path.abspath(pasta)} em https://127.0.0.1:{porta}/", flush=True)
servidor.serve_forever()
