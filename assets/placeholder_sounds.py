#!/usr/bin/env python3
# Makes the plain placeholder sounds that the code plays and sounds.zip did not hold (16-bit mono
# 8000 Hz WAVE, a short fading tone sweep or noise burst each) and puts them into sounds.zip,
# keeping its other files. Run from the repo root:
#   python3 assets/placeholder_sounds.py
import glob, io, math, os, random, shutil, struct, subprocess, tempfile, wave

RATE = 8000
# name: ("tone", seconds, from Hz, to Hz) or ("noise", seconds, samples each random value is held)
SOUNDS = {
    "Rifle": ("noise", 0.06, 1), "Shotgun": ("noise", 0.09, 2), "hit_gun": ("noise", 0.03, 1),
    "gunempty": ("noise", 0.015, 1), "gunload": ("tone", 0.04, 400, 300),
    "hit_slap": ("noise", 0.025, 1), "hit_sword": ("tone", 0.05, 1200, 900), "hit_ouch": ("tone", 0.075, 400, 250),
    "photo": ("noise", 0.03, 1), "swish": ("noise", 0.075, 1), "rocket": ("noise", 0.15, 3),
    "explosion": ("noise", 0.175, 4), "thunder": ("noise", 0.175, 6), "gas": ("noise", 0.1, 2),
    "fire_send": ("noise", 0.075, 2), "dig_disrupter": ("noise", 0.05, 2), "eating": ("noise", 0.05, 3),
    "walk_rock": ("noise", 0.025, 2), "walk_water": ("noise", 0.03, 3), "walk_lava": ("tone", 0.05, 80, 60),
    "ambient_water": ("noise", 0.125, 5), "ambient_lava": ("tone", 0.15, 60, 50),
    "gulp": ("tone", 0.06, 300, 150), "floop": ("tone", 0.075, 600, 200), "fart": ("tone", 0.125, 90, 70),
    "boing": ("tone", 0.1, 200, 600), "bubble_burst": ("tone", 0.03, 800, 1200), "popping": ("tone", 0.03, 900, 300),
    "pump": ("tone", 0.075, 150, 300), "cloned": ("tone", 0.1, 500, 1000), "happy": ("tone", 0.125, 500, 1000),
    "nomagic": ("tone", 0.1, 300, 200), "door": ("tone", 0.075, 150, 100), "tock": ("tone", 0.02, 900, 900),
    "tool_broken": ("tone", 0.1, 600, 200), "expander": ("tone", 0.1, 300, 700), "freeze": ("tone", 0.1, 1500, 1200),
    "hover": ("tone", 0.125, 200, 220), "dragon_roar": ("tone", 0.15, 120, 80), "duck_quack": ("tone", 0.06, 500, 400),
    "fish1": ("tone", 0.05, 700, 900), "fish2": ("tone", 0.05, 900, 700),
}

def samples(name, kind, secs, a, b=0):
    n = int(RATE * secs)
    rnd = random.Random(name)
    out, phase, v = [], 0.0, 0.0
    for i in range(n):
        t = i / n
        if kind == "tone":
            phase += 2 * math.pi * (a + (b - a) * t) / RATE
            v = math.sin(phase)
        elif i % a == 0:
            v = rnd.uniform(-1, 1)
        out.append(int(12000 * v * (1 - t) ** 2 * min(1.0, i / 40)))
    return struct.pack("<%dh" % n, *out)

def wav(data):
    f = io.BytesIO()
    with wave.open(f, "wb") as w:
        w.setnchannels(1)
        w.setsampwidth(2)
        w.setframerate(RATE)
        w.writeframes(data)
    return f.getvalue()

out = tempfile.mkdtemp()
for name, s in SOUNDS.items():
    fname = os.path.join(out, name + ".wav")
    with open(fname, "wb") as f:
        f.write(wav(samples(name, *s)))
    os.utime(fname, (1797206400, 1797206400))
# zip adds or replaces these entries and leaves the others as they are
subprocess.run(["zip", "-q", "-X", "-j", "-9", "sounds.zip"] + sorted(glob.glob(out + "/*.wav")), check=True)
shutil.rmtree(out)
