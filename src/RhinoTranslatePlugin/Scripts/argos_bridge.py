#!/usr/bin/env python3
"""Bridge between RhinoTranslatePlugin and Argos Translate.

Every call prints exactly one JSON object on stdout (keys as in ArgosBridgeResponse);
a failure sets "Error". Calls:
  --check                                   argostranslate imports
  --list                                    available and installed packages
  --install CODE / --remove CODE            CODE is "<from>_<to>", e.g. en_de
  --translate --from X --to Y --text-b64 B64
  --translate-batch-file PATH               {"SourceLanguage","TargetLanguage","Texts"}
"""
import argparse
import base64
import contextlib
import json
import sys


class _Parser(argparse.ArgumentParser):
    def error(self, message):
        raise ValueError(message)


def _code(pkg):
    return f"{pkg.from_code}_{pkg.to_code}"


def _info(pkg, installed):
    return {
        "Code": _code(pkg),
        "FromCode": pkg.from_code,
        "FromName": str(getattr(pkg, "from_name", "") or pkg.from_code),
        "ToCode": pkg.to_code,
        "ToName": str(getattr(pkg, "to_name", "") or pkg.to_code),
        "Version": str(getattr(pkg, "package_version", "") or ""),
        "Description": str(getattr(pkg, "description", "") or ""),
        "Installed": installed,
    }


def check():
    import argostranslate.package  # noqa: F401
    import argostranslate.translate  # noqa: F401
    return {"Message": "argostranslate is available."}


def list_packages():
    from argostranslate import package
    result = {}
    try:
        package.update_package_index()
    except Exception as exc:  # offline: still list the cached index and installed packages
        result["Message"] = f"Package index not updated: {exc}"
    installed = package.get_installed_packages()
    installed_codes = {_code(p) for p in installed}
    packages = {}
    for pkg in package.get_available_packages():
        packages.setdefault(_code(pkg), _info(pkg, _code(pkg) in installed_codes))
    for pkg in installed:
        packages.setdefault(_code(pkg), _info(pkg, True))
    result["Packages"] = list(packages.values())
    return result


def install(code):
    from argostranslate import package
    package.update_package_index()
    match = next((p for p in package.get_available_packages() if _code(p) == code), None)
    if match is None:
        raise ValueError(f"No Argos package '{code}' in the package index.")
    package.install_from_path(match.download())
    return {"Message": f"Installed {code}."}


def remove(code):
    from argostranslate import package
    match = next((p for p in package.get_installed_packages() if _code(p) == code), None)
    if match is None:
        raise ValueError(f"Argos package '{code}' is not installed.")
    package.uninstall(match)
    return {"Message": f"Removed {code}."}


def _translator(source, target):
    from argostranslate import translate
    languages = {lang.code: lang for lang in translate.get_installed_languages()}
    translation = languages[source].get_translation(languages[target]) if source in languages and target in languages else None
    if translation is None:
        raise ValueError(f"The Argos language pair {source} -> {target} is not installed.")
    return translation.translate


def _apply(translator, text):
    return translator(text) if text and text.strip() else text


def translate_one(args):
    if not args.src or not args.dst:
        raise ValueError("--translate needs --from and --to.")
    text = base64.b64decode(args.text_b64 or "").decode("utf-8")
    return {"TranslatedText": _apply(_translator(args.src, args.dst), text)}


def translate_batch(path):
    with open(path, encoding="utf-8-sig") as handle:
        request = json.load(handle)
    translator = _translator(request["SourceLanguage"], request["TargetLanguage"])
    return {"Translations": [_apply(translator, text or "") for text in request.get("Texts") or []]}


def run(argv):
    parser = _Parser(description="Argos Translate bridge for RhinoTranslatePlugin")
    action = parser.add_mutually_exclusive_group(required=True)
    action.add_argument("--check", action="store_true")
    action.add_argument("--list", action="store_true")
    action.add_argument("--install", metavar="CODE")
    action.add_argument("--remove", metavar="CODE")
    action.add_argument("--translate", action="store_true")
    action.add_argument("--translate-batch-file", metavar="PATH")
    parser.add_argument("--from", dest="src")
    parser.add_argument("--to", dest="dst")
    parser.add_argument("--text-b64")
    args = parser.parse_args(argv)
    if args.check:
        return check()
    if args.list:
        return list_packages()
    if args.install:
        return install(args.install)
    if args.remove:
        return remove(args.remove)
    if args.translate:
        return translate_one(args)
    return translate_batch(args.translate_batch_file)


def main(argv=None):
    stdout = sys.stdout
    try:
        # Anything the library prints goes to stderr, so stdout holds only the JSON reply.
        with contextlib.redirect_stdout(sys.stderr):
            response = run(sys.argv[1:] if argv is None else argv)
    except (Exception, SystemExit) as exc:
        response = {"Error": str(exc) if isinstance(exc, ValueError) else f"{type(exc).__name__}: {exc}"}
    stdout.write(json.dumps(response) + "\n")
    stdout.flush()
    return 1 if "Error" in response else 0


if __name__ == "__main__":
    sys.exit(main())
