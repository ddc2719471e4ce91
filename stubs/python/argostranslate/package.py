# Stand-in of argostranslate.package: the package index is the local JSON file named by
# ARGOS_PACKAGE_INDEX; installed packages (word lists) are copied into ARGOS_PACKAGES_DIR
# (default ~/.argostranslate-stand-in/packages).
import json
import os
import shutil
from pathlib import Path


def _packages_dir():
    path = Path(os.environ.get("ARGOS_PACKAGES_DIR") or Path.home() / ".argostranslate-stand-in" / "packages")
    path.mkdir(parents=True, exist_ok=True)
    return path


def _index_path():
    return Path(os.environ.get("ARGOS_PACKAGE_INDEX", ""))


class Package:
    def __init__(self, metadata, package_path=None):
        self.from_code = metadata["from_code"]
        self.from_name = metadata.get("from_name", self.from_code)
        self.to_code = metadata["to_code"]
        self.to_name = metadata.get("to_name", self.to_code)
        self.package_version = metadata.get("package_version", "")
        self.description = metadata.get("description", "")
        self.package_path = package_path

    def __str__(self):
        return f"{self.from_name} -> {self.to_name}"


class AvailablePackage(Package):
    def __init__(self, metadata, base_dir):
        super().__init__(metadata)
        self.links = metadata.get("links", [])
        self._base_dir = base_dir

    def download(self):
        # The "download" is the word list named by the index entry's first link.
        path = (self._base_dir / self.links[0]).resolve()
        if not path.is_file():
            raise FileNotFoundError(f"Package file not found: {path}")
        return path


def update_package_index():
    if not os.environ.get("ARGOS_PACKAGE_INDEX"):
        raise RuntimeError("ARGOS_PACKAGE_INDEX is not set (stand-in package index)")
    if not _index_path().is_file():
        raise FileNotFoundError(f"Package index not found: {_index_path()}")


def get_available_packages():
    index = _index_path()
    if not os.environ.get("ARGOS_PACKAGE_INDEX") or not index.is_file():
        return []
    entries = json.loads(index.read_text(encoding="utf-8"))
    return [AvailablePackage(entry, index.parent) for entry in entries]


def get_installed_packages():
    return [Package(json.loads(path.read_text(encoding="utf-8")), path)
            for path in sorted(_packages_dir().glob("*.json"))]


def install_from_path(path):
    metadata = json.loads(Path(path).read_text(encoding="utf-8"))
    Package(metadata)  # validates from_code / to_code
    shutil.copyfile(path, _packages_dir() / f"{metadata['from_code']}_{metadata['to_code']}.json")


def uninstall(pkg):
    os.remove(pkg.package_path)
