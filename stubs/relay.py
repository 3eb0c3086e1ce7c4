#!/usr/bin/env python3
# Stand-in for the ValdeLio relay server (a host, not part of this code): it passes sealed
# envelopes between the PCs of one system and pairing requests to the hub of a system code.
# Frames are ValdeLio's Wire frames: a 4-byte big-endian length, then UTF-8 JSON.
# Usage: relay.py [port]   (default 47792)
import asyncio, json, struct, sys

conns = {}     # id -> (writer, sys, hub)
systems = {}   # hub id -> set of its device ids

async def send(w, m):
    b = json.dumps(m).encode()
    w.write(struct.pack(">I", len(b)) + b)
    await w.drain()

def group(i):
    for hub, devs in systems.items():
        if i == hub or i in devs:
            return {hub} | devs
    return {i}

async def tell_online():
    for i, (w, _, _) in list(conns.items()):
        try: await send(w, {"op": "online", "ids": sorted(x for x in group(i) if x in conns and x != i)})
        except Exception: pass

async def serve(r, w):
    me = None
    try:
        while True:
            n = struct.unpack(">I", await r.readexactly(4))[0]
            m = json.loads(await r.readexactly(n))
            op = m.get("op")
            if op == "hello":
                me = m.get("id")
                if not me: await send(w, {"op": "error", "error": "no id"}); return
                conns[me] = (w, m.get("sys"), bool(m.get("hub")))
                if m.get("hub"): systems.setdefault(me, set())
                await send(w, {"op": "welcome"})
                await tell_online()
            elif me is None:
                return
            elif op == "devices" and conns[me][2]:
                systems[me] = set(m.get("ids") or [])
                await tell_online()
            elif op == "to":
                to = m.get("to")
                if to in conns and to in group(me):
                    await send(conns[to][0], {"op": "msg", "from": me, "rid": m.get("rid"), "data": m.get("data")})
                else:
                    await send(w, {"op": "reply", "rid": m.get("rid"), "error": to + " is not on the relay"})
            elif op == "reply":
                to = m.get("to")
                if to in conns and to in group(me):
                    await send(conns[to][0], {"op": "reply", "rid": m.get("rid"), "data": m.get("data")})
            elif op == "pair":
                hub = next((i for i, (_, s, h) in conns.items() if h and s and s == m.get("sys")), None)
                if hub: await send(conns[hub][0], {"op": "pair", "from": me, "data": m.get("data")})
            elif op == "pair-reply" and conns[me][2] and m.get("to") in conns:
                await send(conns[m["to"]][0], {"op": "pair-reply", "data": m.get("data")})
    except (asyncio.IncompleteReadError, ConnectionError, ValueError):
        pass
    finally:
        if me and conns.get(me, (None,))[0] is w:
            del conns[me]
            await tell_online()
        w.close()

async def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 47792
    s = await asyncio.start_server(serve, "127.0.0.1", port)
    print("relay stand-in on 127.0.0.1:%d" % port, flush=True)
    async with s: await s.serve_forever()

asyncio.run(main())
