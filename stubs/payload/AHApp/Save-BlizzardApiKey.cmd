@rem Placeholder of the script that saves a Blizzard API key, made for XPedition Setup's build: it saves nothing.
@echo This placeholder saves no key.
