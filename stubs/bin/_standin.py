# Shared by the stand-in commands in this folder (Linux stand-ins for Windows programs):
# the state folder (WINDOWS_STANDIN, else ~/.windows-standin) and its JSON files.
import json
import os


def root():
    return os.environ.get("WINDOWS_STANDIN") or os.path.join(os.path.expanduser("~"), ".windows-standin")


def load(name, default):
    path = os.path.join(root(), name)
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(name, data):
    path = os.path.join(root(), name)
    os.makedirs(root(), exist_ok=True)
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2)
    os.replace(path + ".tmp", path)
