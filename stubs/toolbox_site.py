#!/usr/bin/env python3
"""Stand-in for the toolbox website, which these machines cannot reach.

Packs a few small tools into zips (each entry an executable script that prints a line when
opened), computes each zip's SHA-256 and size, writes catalog.json (schema 1) beside them and
serves it all on 127.0.0.1 only. Settings: DUNE_STUB_PORT (default 8765) and
DUNE_STUB_TOOL_VERSION (default 1.0.0), so a restart with a higher version offers updates.
"""
import datetime, functools, hashlib, http.server, json, os, stat, tempfile, zipfile

PORT = int(os.environ.get("DUNE_STUB_PORT", "8765"))
VERSION = os.environ.get("DUNE_STUB_TOOL_VERSION", "1.0.0")
BASE = f"http://127.0.0.1:{PORT}/toolbox/"

# id, name, summary, category, icon; the last one has no package yet.
TOOLS = [
    ("class-timer", "Class Timer", "A big countdown for group work and tests.", "Classroom", "Timer"),
    ("name-picker", "Name Picker", "Picks a student at random, fairly, without repeats.", "Classroom", "Dice5"),
    ("mark-book", "Mark Book", "Keeps marks and shows each student's progress over a term.", "Assessment", "ChartBar"),
    ("reading-log", "Reading Log", "Tracks the books your class reads.", "Literacy", "BookOpenVariant"),
]


def pack(folder, tool_id, name):
    """Zips one tool whose entry is an executable script; returns its catalog package."""
    path = os.path.join(folder, "toolbox", "tools", f"{tool_id}-{VERSION}.zip")
    os.makedirs(os.path.dirname(path), exist_ok=True)
    entry = zipfile.ZipInfo(f"{tool_id}.sh")
    entry.external_attr = (stat.S_IFREG | 0o755) << 16
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr(entry, f'#!/bin/sh\necho "{name} {VERSION} opened"\n')
    data = open(path, "rb").read()
    return {"url": BASE + "tools/" + os.path.basename(path), "sha256": hashlib.sha256(data).hexdigest(),
            "sizeBytes": len(data), "entry": entry.filename}


def main():
    folder = tempfile.mkdtemp(prefix="dune-site-")
    tools = []
    for i, (tool_id, name, summary, category, icon) in enumerate(TOOLS):
        tool = {"id": tool_id, "name": name, "summary": summary, "category": category, "icon": icon, "version": VERSION}
        if i < len(TOOLS) - 1:
            tool.update(status="available", package=pack(folder, tool_id, name))
        else:
            tool["status"] = "coming-soon"
        tools.append(tool)
    catalog = {"schema": 1, "updated": datetime.date.today().isoformat(),
               "launcher": {"version": "1.1.0", "downloadPage": BASE}, "tools": tools}
    with open(os.path.join(folder, "toolbox", "catalog.json"), "w") as out:
        json.dump(catalog, out, indent=2)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    print(f"toolbox stand-in serving {BASE}catalog.json", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", PORT), handler).serve_forever()


if __name__ == "__main__":
    main()
