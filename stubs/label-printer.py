#!/usr/bin/env python3
"""Stand-in for a network label printer (raw TCP, as port 9100 on a real one).

It prints nothing: it listens on 127.0.0.1 and keeps each job it receives, byte for byte,
in a file job-0001.prn, job-0002.prn, ... in the folder given (the current one by default).

    python3 stubs/label-printer.py [--port 9100] [--folder jobs]
"""
import argparse
import pathlib
import socketserver

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("--port", type=int, default=9100)
parser.add_argument("--folder", default=".")
args = parser.parse_args()
folder = pathlib.Path(args.folder)
folder.mkdir(parents=True, exist_ok=True)
jobs = 0


class Job(socketserver.StreamRequestHandler):
    def handle(self):
        global jobs
        data = self.rfile.read()
        if data:
            jobs += 1
            (folder / f"job-{jobs:04}.prn").write_bytes(data)
            print(f"job {jobs}: {len(data)} bytes from {self.client_address[0]}", flush=True)


with socketserver.TCPServer(("127.0.0.1", args.port), Job) as server:
    print(f"label printer stand-in on 127.0.0.1:{args.port}, jobs in {folder.resolve()}", flush=True)
    server.serve_forever()
