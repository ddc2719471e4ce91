# Stand-in of argostranslate.translate: translates word by word (longest phrase first,
# case-insensitive) through an installed package's word list and keeps unknown words.
import json
import re
from pathlib import Path

from argostranslate import package


def _match_case(source, key, target):
    # ALL CAPS stays all caps; a capital is carried over unless the listed word has it (German nouns).
    if len(source) > 1 and source.isupper():
        return target.upper()
    return target[:1].upper() + target[1:] if source[:1].isupper() and not key[:1].isupper() else target


class Translation:
    def __init__(self, from_lang, to_lang, words):
        self.from_lang = from_lang
        self.to_lang = to_lang
        self._words = {" ".join(k.lower().split()): (k, v) for k, v in words.items()}
        phrases = sorted(self._words, key=len, reverse=True)
        alternatives = "|".join(r"\s+".join(map(re.escape, p.split())) for p in phrases)
        self._pattern = re.compile(rf"(?<!\w)(?:{alternatives})(?!\w)", re.IGNORECASE) if phrases else None

    def translate(self, input_text):
        if self._pattern is None:
            return input_text
        output = self._pattern.sub(
            lambda m: _match_case(m.group(0), *self._words[" ".join(m.group(0).lower().split())]), input_text)
        # A text that starts with a capital starts its translation with one, as a sentence does.
        return output[:1].upper() + output[1:] if input_text[:1].isupper() else output


class Language:
    def __init__(self, code, name):
        self.code = code
        self.name = name
        self.translations_from = []
        self.translations_to = []

    def get_translation(self, to):
        return next((t for t in self.translations_from if t.to_lang.code == to.code), None)

    def __str__(self):
        return self.name


def get_installed_languages():
    languages = {}
    for pkg in package.get_installed_packages():
        source = languages.setdefault(pkg.from_code, Language(pkg.from_code, pkg.from_name))
        target = languages.setdefault(pkg.to_code, Language(pkg.to_code, pkg.to_name))
        words = json.loads(Path(pkg.package_path).read_text(encoding="utf-8")).get("words", {})
        translation = Translation(source, target, words)
        source.translations_from.append(translation)
        target.translations_to.append(translation)
    return list(languages.values())
