"""Stand-in for the product's Python tools (kaprostor), written from what the GALTALIO
plug-in writes and reads. Standard library only. Run as `python -m kaprostor.cli ARGS`."""
