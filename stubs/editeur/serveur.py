#!/usr/bin/env python3
"""Serveur de remplacement du serveur de l'éditeur (https://www.editeur.example/store/), qu'on ne peut
pas joindre ici : un serveur HTTPS de fichiers statiques sur 127.0.0.1:443, avec un magasin d'exemple.

À lancer en root : python3 stubs/editeur/serveur.py [--notes 1.1.0]
- fait une fois un certificat auto-signé pour www.editeur.example et l'ajoute aux certificats de
  confiance du système ; ajoute une fois « 127.0.0.1 www.editeur.example » à /etc/hosts ;
- prépare le magasin dans site/store : les archives des applications d'exemple (applications/),
  catalog.json avec l'empreinte et la taille de chacune, feed.xml ;
- (re)démarre le serveur en arrière-plan et attend qu'il réponde.
Le catalogue annonce Notes 1.0.0, ou 1.1.0 avec --notes 1.1.0.
"""
import argparse, functools, hashlib, http.server, json, os, shutil, signal, ssl, subprocess, sys, time
import urllib.request, zipfile

HOTE = "www.editeur.example"
ICI = os.path.dirname(os.path.abspath(__file__))
CERTIFICAT = os.path.join(ICI, "certificat")
SITE = os.path.join(ICI, "site")
CONFIANCE = f"/usr/local/share/ca-certificates/{HOTE}.crt"
PID = f"/run/{HOTE}.pid"

# id, nom, dossier d'exemple, exécutable, versions publiées
APPLICATIONS = [("notes", "Notes", "notes", "Notes.exe", ["1.0.0", "1.1.0"]),
                ("atlas", "Atlas", "atlas", "Atlas.exe", ["2.3.0"])]


def certificat():
    cert, cle = os.path.join(CERTIFICAT, "cert.pem"), os.path.join(CERTIFICAT, "cle.pem")
    if not os.path.exists(cert):
        os.makedirs(CERTIFICAT, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", cle, "-out", cert, "-subj", f"/CN={HOTE}",
                        "-addext", f"subjectAltName=DNS:{HOTE}"], check=True, capture_output=True)
    if not os.path.exists(CONFIANCE) or open(CONFIANCE, "rb").read() != open(cert, "rb").read():
        shutil.copyfile(cert, CONFIANCE)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
    with open("/etc/hosts") as f:
        if not any(l.split()[1:2] == [HOTE] for l in f if not l.startswith("#")):
            with open("/etc/hosts", "a") as h:
                h.write(f"127.0.0.1 {HOTE}\n")
    return cert, cle


def archive(source, chemin, version):
    """Zippe le dossier d'exemple, la version mise à la place de @VERSION@ ; garde le bit d'exécution."""
    with zipfile.ZipFile(chemin, "w", zipfile.ZIP_DEFLATED) as z:
        for dossier, _, fichiers in os.walk(source):
            for nom in sorted(fichiers):
                complet = os.path.join(dossier, nom)
                info = zipfile.ZipInfo.from_file(complet, os.path.relpath(complet, source))
                info.compress_type = zipfile.ZIP_DEFLATED
                donnees = open(complet, "rb").read()
                if b"@VERSION@" in donnees:
                    donnees = donnees.replace(b"@VERSION@", version.encode())
                z.writestr(info, donnees)


def magasin(version_notes):
    store = os.path.join(SITE, "store")
    os.makedirs(store, exist_ok=True)
    fiches = []
    for ident, nom, source, exe, versions in APPLICATIONS:
        for version in versions:
            archive(os.path.join(ICI, "applications", source), os.path.join(store, f"{ident}-{version}.zip"), version)
        annoncee = version_notes if ident == "notes" else versions[-1]
        donnees = open(os.path.join(store, f"{ident}-{annoncee}.zip"), "rb").read()
        fiches.append({"id": ident, "nom": nom, "version": annoncee, "dossier": nom, "exe": exe,
                       "url": f"https://{HOTE}/store/{ident}-{annoncee}.zip", "taille": len(donnees),
                       "sha256": hashlib.sha256(donnees).hexdigest()})
    with open(os.path.join(store, "catalog.json"), "w", encoding="utf-8") as f:
        json.dump({"format": 1, "applications": fiches}, f, ensure_ascii=False, indent=2)
    shutil.copyfile(os.path.join(ICI, "feed.xml"), os.path.join(store, "feed.xml"))


def servir(cert, cle):
    gestion = functools.partial(http.server.SimpleHTTPRequestHandler, directory=SITE)
    serveur = http.server.ThreadingHTTPServer(("127.0.0.1", 443), gestion)
    contexte = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexte.load_cert_chain(cert, cle)
    serveur.socket = contexte.wrap_socket(serveur.socket, server_side=True)
    serveur.serve_forever()


def main():
    options = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    options.add_argument("--notes", default="1.0.0", choices=["1.0.0", "1.1.0"], help="version de Notes annoncée")
    options.add_argument("--servir", action="store_true", help=argparse.SUPPRESS)
    args = options.parse_args()
    cert, cle = certificat()
    if args.servir:
        return servir(cert, cle)

    magasin(args.notes)
    if os.path.exists(PID):
        try:
            os.kill(int(open(PID).read()), signal.SIGTERM)
            time.sleep(0.5)
        except (ProcessLookupError, ValueError):
            pass
    journal = open(os.path.join(ICI, "serveur.log"), "a")
    processus = subprocess.Popen([sys.executable, os.path.abspath(__file__), "--servir"], stdout=journal,
                                 stderr=journal, stdin=subprocess.DEVNULL, start_new_session=True)
    open(PID, "w").write(str(processus.pid))
    for _ in range(50):
        try:
            urllib.request.urlopen(f"https://{HOTE}/store/catalog.json", timeout=2).read()
            print(f"Le serveur de l'éditeur répond sur https://{HOTE}/store/ (Notes {args.notes} au catalogue).")
            return 0
        except OSError:
            if processus.poll() is not None:
                break
            time.sleep(0.2)
    print("Le serveur de l'éditeur ne répond pas : voir stubs/editeur/serveur.log", file=sys.stderr)
    return 1


if __name__ == "__main__":
    sys.exit(main())
