"""The local separation engine of Stem Cell Research (Windows).

StemEngine runs it as `start input stage format root runtime layout`: first with
the managed Python that uv installed, later with runtime/env/Scripts/python.exe.
It makes runtime/env with uv and installs Demucs there (once), then separates
the input with the layout's model, writes its progress to stage/.status, and
leaves each stem in stage as Vocals.mp3 (or .wav) and so on. On failure it
exits non-zero with one line saying why.
"""
import os
import re
import shutil
import subprocess
import sys
from pathlib import Path

MODELS = {"best4": "htdemucs_ft", "fast4": "htdemucs", "six": "htdemucs_6s"}
READY = "runtime-win-v1-demucs.ready"


def note(stage, text):
    # Written whole and then swapped in, so the program never reads half a line.
    # Windows refuses the swap while the program is reading the last note; a note
    # is only progress, so that one is skipped rather than stopping the separation.
    temp = stage / ".status.tmp"
    try:
        temp.write_text(text, encoding="utf-8")
        os.replace(temp, stage / ".status")
    except OSError:
        pass


def ensure_runtime(stage, runtime):
    env = runtime / "env"
    python = env / "Scripts" / "python.exe"
    if python.exists() and (runtime / READY).exists():
        return python
    note(stage, "Installing the local separation engine (first run only)…")
    uv = str(runtime / "uv.exe")
    subprocess.run([uv, "venv", "--python", sys.executable, str(env)], check=True, capture_output=True)
    subprocess.run([uv, "pip", "install", "--python", str(python),
                    "demucs==4.0.1", "torch==2.8.0", "torchaudio==2.8.0", "soundfile"],
                   check=True, capture_output=True)
    (runtime / READY).write_text("ok", encoding="utf-8")
    return python


def separate(python, source, stage, fmt, root, layout):
    model = MODELS[layout]
    out = stage / "demucs"
    command = [str(python), "-m", "demucs", "-n", model, "-o", str(out), str(source)]
    if fmt == "mp3":
        command += ["--mp3", "--mp3-bitrate", "320"]
    env = dict(os.environ, TORCH_HOME=str(root / "models"))
    note(stage, "Separating on this PC…")
    process = subprocess.Popen(command, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, env=env,
                               text=True, encoding="utf-8", errors="replace")
    last = ""
    for line in iter(process.stdout.readline, ""):
        last = line.strip() or last
        percent = re.findall(r"(\d+)%\|", line)
        if percent:
            note(stage, f"Separating on this PC… {percent[-1]}%")
    if process.wait() != 0:
        raise RuntimeError(last or "Demucs stopped.")
    for stem in (out / model / source.stem).glob("*." + fmt):
        shutil.move(str(stem), str(stage / (stem.stem.capitalize() + "." + fmt)))
    shutil.rmtree(out, ignore_errors=True)


def main(args):
    if len(args) != 7 or args[0] != "start":
        raise RuntimeError("Usage: start input stage format root runtime layout")
    source, stage, fmt, root, runtime, layout = Path(args[1]), Path(args[2]), args[3], Path(args[4]), Path(args[5]), args[6]
    if layout not in MODELS:
        raise RuntimeError(f"Unknown layout {layout}.")
    python = ensure_runtime(stage, runtime)
    separate(python, source, stage, fmt, root, layout)


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except subprocess.CalledProcessError as error:
        detail = (error.stderr or b"").decode("utf-8", "replace").strip().splitlines()
        print("Could not install the local engine: " + (detail[-1] if detail else str(error)))
        sys.exit(1)
    except Exception as error:  # one line for the program to show
        print("Local separation failed: " + str(error))
        sys.exit(1)
