#!/usr/bin/env python3
# Writes elbevel.bin and ifk_shirts.bin in the format ShirtData.LoadAll reads: one small shirt,
# an open tube around the chest (u round it, v up it), skinned to stomach, chest and both upper arms.
# Run: python3 make_shirts.py (in this folder). Not part of the plug-in.
import gzip, math, struct

SURVIVORS = ["Commando", "Huntress", "Bandit2", "Toolbot", "Engi", "Mage", "Merc", "Treebot", "Loader",
             "Croco", "Captain", "Railgunner", "VoidSurvivor"]
BOSSES = [("TitanBody|TitanGoldBody", "Titan"), ("BeetleQueen2Body", "BeetleQueen"), ("VagrantBody", "Vagrant")]
N, RADIUS, RINGS = 8, 0.25, (1.0, 1.3, 1.6)
BONES = [("stomach", (0, 1.0, 0)), ("stomach/chest", (0, 1.4, 0)), ("stomach/chest/upper_arm.l", (0.3, 1.6, 0)),
         ("stomach/chest/upper_arm.r", (-0.3, 1.6, 0))]

def s(text):
    b = text.encode("utf-8")
    return struct.pack("<i", len(b)) + b

def shirt(body, armature, hide):
    base = armature + "Armature/ROOT/base/"
    out = s(body) + s(base + "stomach/chest") + struct.pack("<i", len(hide)) + b"".join(s(base + "stomach/chest/" + h) for h in hide)
    out += struct.pack("<i", len(BONES))
    for name, (x, y, z) in BONES:   # bindpose: the inverse of the bone's place in the model, row by row
        out += s(base + name) + struct.pack("<16f", 1, 0, 0, -x, 0, 1, 0, -y, 0, 0, 1, -z, 0, 0, 0, 1)
    verts = [(r, i) for r in range(len(RINGS)) for i in range(N + 1)]
    angle = lambda i: 2 * math.pi * i / N
    out += struct.pack("<ii", 1, len(verts))   # root bone: chest
    out += b"".join(struct.pack("<3f", RADIUS * math.cos(angle(i)), RINGS[r], RADIUS * math.sin(angle(i))) for r, i in verts)
    out += b"".join(struct.pack("<3f", math.cos(angle(i)), 0, math.sin(angle(i))) for r, i in verts)
    out += b"".join(struct.pack("<2f", i / N, r / (len(RINGS) - 1)) for r, i in verts)
    arm = lambda i: 2 if math.cos(angle(i)) > 0 else 3
    bones = [(0, 0) if r == 0 else (1, 1) if r == 1 else (1, arm(i)) for r, i in verts]
    out += b"".join(struct.pack("<4i", a, b, 0, 0) for a, b in bones)
    out += b"".join(struct.pack("<4f", *((1, 0) if a == b else (0.5, 0.5)), 0, 0) for a, b in bones)
    tris = []
    for r in range(len(RINGS) - 1):
        for i in range(N):
            a = r * (N + 1) + i
            tris += [(a, a + N + 1, a + 1), (a + 1, a + N + 1, a + N + 2)]
    return out + struct.pack("<i", len(tris)) + b"".join(struct.pack("<3i", *t) for t in tris)

def write(path, shirts):
    with open(path, "wb") as f:
        f.write(gzip.compress(b"BELROVIK1" + struct.pack("<i", len(shirts)) + b"".join(shirts), mtime=0))

write("elbevel.bin", [shirt(name + "Body", name, ["Vest"]) for name in SURVIVORS])
write("ifk_shirts.bin", [shirt(bodies, armature, []) for bodies, armature in BOSSES])
