#!/bin/sh
# Self-update: started in the update's temp folder; copies the extracted latestService over the
# service folder given as the first argument.
set -e
cp -R latestService/. "$1"/
