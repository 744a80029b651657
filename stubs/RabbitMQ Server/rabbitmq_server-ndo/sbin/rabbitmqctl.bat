#!/bin/bash
# Stand-in for the RabbitMQ Server for Windows' rabbitmqctl.bat: hands on to Debian's rabbitmqctl,
# with status in the Erlang-term form that the handler looks for.
if [ "$1" = status ]; then
    exec rabbitmqctl status --formatter erlang
fi
exec rabbitmqctl "$@"
